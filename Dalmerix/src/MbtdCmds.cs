/*
 * Lets a user pick a building lot and then serves the generated floor plan to Lisp drawing code as
 * nested, parenthesised list text in world coordinates. MBTDLO builds a local lot frame (an origin
 * plus a unit direction along the frontage), stores it in PlanState and regenerates the plans.
 * vnm-mbtd-data serialises every floor of the current plan, placing floors side by side along the
 * frontage direction. It also stores the frame, the plan, the floor step, the title offset, the
 * cut margins and the storey list in static fields. The cut, elevation, step, storey, roof and
 * furniture functions read those fields, so they need vnm-mbtd-data to have run first for the same
 * plan. The other functions change options, pick a plan, report state, or drive the drag-and-drop
 * editing panel from Lisp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using C = System.Globalization.CultureInfo;

namespace TorvoLia {

  // ============================================================
  // MBTD — sinh mặt bằng tự động bằng C#, trả dữ liệu cho phía Lisp vẽ.
  // ============================================================
  public class MbtdCmds {
    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator, so numbers written into Lisp text read
    /// back the same on any system locale.
    /// </summary>
    static readonly C CI = C.InvariantCulture;

    /// <summary>
    /// Storey list from the last vnm-mbtd-data call: one entry with a drawing region per floor,
    /// plus a final region-less entry at the total height. vnm-mbtd-tang and vnm-mbtd-roof read it.
    /// </summary>
    static List<Storey> dStoreys;
    internal static List<Storey> DrawnStoreys { get { return dStoreys; } }
    /// <summary>
    /// dStep is the world distance between two neighbouring floor drawings, which is the plan width
    /// plus padding. dTitleY is the local Y of the floor titles, and the cut and elevation rows are
    /// placed below it.
    /// </summary>
    static double dStep, dTitleY;
    /// <summary>
    /// Frame of the last serialised plan: origin and unit frontage direction. dUx starts at 1, so
    /// an unset frame still has a unit direction.
    /// </summary>
    internal static double dOx, dOy, dUx = 1, dUy;
    /// <summary>
    /// The plan most recently written by vnm-mbtd-data; the follow-up Lisp functions read this, not
    /// PlanState.Current.
    /// </summary>
    static PgPlan dPlan;

    [CommandMethod("MBTD")]
    public void Open() {
      // State is loaded before the palette opens, so the palette and the preview show the saved
      // options and plans.
      PlanState.Load();
      DtPalette.ShowGroup("Thiết kế");
      // A failing preview is only logged, so the command still leaves the palette open.
      try { FurnView.Show("mb"); }
      catch (Exception e) { RibbonUi.Log("MBTD xem truoc: " + e.Message); }
    }

    // Chọn lô: polyline kín hoặc 2 góc, rồi cạnh mặt tiền.
    [CommandMethod("MBTDLO")]
    public void PickLot() {
      // Without an active document the command does nothing and prints nothing.
      var doc = Application.DocumentManager.MdiActiveDocument;
      if (doc == null) return;
      var ed = doc.Editor;
      PlanState.Load();
      // AllowNone makes Enter return PromptStatus.None, which leads to the two-corner branch
      // below; Escape or any other status ends the command.
      var peo = new PromptEntityOptions("\nChọn khung lô đất (polyline kín) <Enter = bấm 2 góc>: ") { AllowNone = true };
      peo.SetRejectMessage("\nChỉ chọn polyline.");
      // The second argument asks for an exact class match, so only Polyline entities can be
      // picked.
      peo.AddAllowedClass(typeof(Polyline), true);
      var per = ed.GetEntity(peo);
      var pts = new List<Point2d>();
      if (per.Status == PromptStatus.OK) {
        // The polyline is only read, so an open-close transaction is used and nothing is
        // committed.
        using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction()) {
          var pl = (Polyline)tr.GetObject(per.ObjectId, OpenMode.ForRead);
          for (int i = 0; i < pl.NumberOfVertices; i++) {
            var v = pl.GetPoint2dAt(i);
            // Vertices closer than 1 unit to the last kept vertex are dropped. Example: vertices
            // (0,0), (0.5,0), (10,0) keep (0,0) and (10,0).
            if (pts.Count == 0 || pts.Last().GetDistanceTo(v) > 1) pts.Add(v);
          }
          // A closing vertex that repeats the first one (within 1 unit) is removed, so no
          // zero-length edge joins the last vertex to the first.
          if (pts.Count > 2 && pts[0].GetDistanceTo(pts.Last()) < 1) pts.RemoveAt(pts.Count - 1);
          // Only the count of distinct vertices is tested here; fewer than 3 leaves no area to
          // frame.
          if (pts.Count < 3) { ed.WriteMessage("\nPolyline phải kín, ≥ 3 đỉnh."); return; }
        }
      } else if (per.Status == PromptStatus.None) {
        // The two-corner path always yields a 4-vertex axis-aligned rectangle.
        var r1 = ed.GetPoint("\nGóc thứ nhất của lô: ");
        if (r1.Status != PromptStatus.OK) return;
        var r2 = ed.GetCorner("\nGóc đối diện: ", r1.Value);
        if (r2.Status != PromptStatus.OK) return;
        // Picked points are in UCS; transforming them to WCS keeps them consistent with the
        // polyline vertices, which are used as read.
        var c1 = r1.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        var c2 = r2.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        // Corners are listed counterclockwise from the minimum corner. With a rotated UCS this is
        // the WCS-aligned box of the two transformed corners.
        pts.Add(new Point2d(Math.Min(c1.X, c2.X), Math.Min(c1.Y, c2.Y)));
        pts.Add(new Point2d(Math.Max(c1.X, c2.X), Math.Min(c1.Y, c2.Y)));
        pts.Add(new Point2d(Math.Max(c1.X, c2.X), Math.Max(c1.Y, c2.Y)));
        pts.Add(new Point2d(Math.Min(c1.X, c2.X), Math.Max(c1.Y, c2.Y)));
      } else return;
      // front is the index of the frontage edge, which runs from pts[front] to pts[(front + 1) %
      // n].
      int n = pts.Count, front = -1;
      var ppo = new PromptPointOptions("\nBấm gần CẠNH MẶT TIỀN (giáp đường) <Enter = cạnh ngắn phía dưới>: ") { AllowNone = true };
      // Enter falls back to the shortest lowest edge; Escape ends the command.
      var ppr = ed.GetPoint(ppo);
      if (ppr.Status == PromptStatus.OK) {
        var w = ppr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        var s = new Point2d(w.X, w.Y);
        double best = double.MaxValue;
        // The nearest edge to the picked point wins; on equal distance the first edge in vertex
        // order is kept.
        for (int i = 0; i < n; i++) {
          double dist = new LineSegment2d(pts[i], pts[(i + 1) % n]).GetDistanceTo(s);
          if (dist < best) { best = dist; front = i; }
        }
      } else if (ppr.Status == PromptStatus.None) {
        // len(i) is the length of edge i, wrapping from the last vertex back to the first.
        Func<int, double> len = i => pts[i].GetDistanceTo(pts[(i + 1) % n]);
        double lmin = Enumerable.Range(0, n).Min(len);
        // Edges no longer than 1.15 times the shortest edge plus 1 count as short, and among them
        // the one with the lowest midpoint Y is chosen. Example: a 5000 by 20000 rectangle gives a
        // threshold of 5751, so both 5000 edges qualify and the lower one becomes the frontage.
        front = Enumerable.Range(0, n).Where(i => len(i) < lmin * 1.15 + 1).OrderBy(i => (pts[i].Y + pts[(i + 1) % n].Y) / 2).First();
      } else return;
      double ox, oy, ux, uy, lw, ld; string note;
      // Frame returns false only for a lot below the minimum size, and note then carries the
      // message shown to the user.
      if (!Frame(pts, front, out ox, out oy, out ux, out uy, out lw, out ld, out note)) { ed.WriteMessage("\n" + note); return; }
      PlanState.HasLot = true;
      PlanState.Ox = ox; PlanState.Oy = oy; PlanState.Ux = ux; PlanState.Uy = uy;
      // Each world vertex is mapped into the lot frame: local x is the offset dotted with u, and
      // local y is the offset dotted with the left perpendicular (-uy, ux).
      var poly = PlanLot.Ccw(pts.Select(t => new[] { (t.X - ox) * ux + (t.Y - oy) * uy, -(t.X - ox) * uy + (t.Y - oy) * ux }).ToList());
      // The polygon is kept only when it is convex, is not within 50 of a W by D rectangle, and
      // has no vertex more than 50 in front of the frontage line; otherwise null means a plain
      // rectangular lot.
      PlanState.LotPoly = poly.Count >= 3 && PlanLot.Convex(poly) && !PlanLot.IsRect(poly, lw, ld, 50) && poly.Min(t => t[1]) > -50 ? poly : null;
      // Width and depth are rounded to the nearest 10. Example: 5234.6 becomes 5230.
      PlanState.Opt.W = Math.Round(lw / 10) * 10;
      PlanState.Opt.D = Math.Round(ld / 10) * 10;
      // Sizes are shown in metres, so divide by 1000 with two decimals: W 5230 shows as 5.23.
      PlanState.LotInfo = "Lô " + (PlanState.Opt.W / 1000).ToString("0.00") + " × " + (PlanState.Opt.D / 1000).ToString("0.00") + " m"
        + (note.Length > 0 ? " — " + note : "");
      ed.WriteMessage("\nMặt bằng tự động: " + PlanState.LotInfo + ". Chỉnh công năng từng tầng trên bảng rồi bấm \"Vẽ vào bản vẽ\" (MBTDVE).");
      // Plans are regenerated right away, so the message below can already report the first plan
      // or PlanState.Why.
      PlanState.RegenerateNow();
      ed.WriteMessage("\n" + (PlanState.Current != null ? "Phương án 1/" + PlanState.Plans.Count + ": " + PlanState.Current.Summary : PlanState.Why));
      // Reopens the palette so the new lot and plan list are visible.
      Open();
    }

    // Khung lô: gốc + hướng theo cạnh mặt tiền k, bề rộng W, chiều sâu D.
    static bool Frame(List<Point2d> pts, int k, out double ox, out double oy, out double ux, out double uy, out double W, out double D, out string note) {
      // note stays empty for a clean rectangular lot, and PickLot then adds nothing after the size
      // text.
      int n = pts.Count;
      note = "";
      // ex runs along the frontage edge and ey is its left perpendicular.
      Point2d p = pts[k], b = pts[(k + 1) % n];
      Vector2d ex = (b - p).GetNormal();
      Vector2d ey = new Vector2d(-ex.Y, ex.X);
      // The vertex average (not the area centroid) serves as an inside point. If it lies on the
      // right of the edge, the edge is reversed so ey points into the lot.
      var c = new Point2d(pts.Average(t => t.X), pts.Average(t => t.Y));
      if ((c - p).DotProduct(ey) < 0) { var t0 = p; p = b; b = t0; ex = -ex; ey = -ey; }
      // g holds every vertex in the frontage frame: X along the frontage, Y as depth into the lot.
      var g = pts.Select(t => new Point2d((t - p).DotProduct(ex), (t - p).DotProduct(ey))).ToList();
      // u0 to u1 is the extent along the frontage, and d is the greatest depth.
      double u0 = g.Min(t => t.X), u1 = g.Max(t => t.X), d = g.Max(t => t.Y);
      // Shifting X by u0 gives a polygon whose left extent sits at 0, which matches the origin set
      // below when u0 is left unchanged.
      var lot = PlanLot.Ccw(g.Select(t => new[] { t.X - u0, t.Y }).ToList());
      // This uses the same test as the LotPoly check in PickLot. A skewed convex lot keeps its
      // full bounding extent, because the house follows the lot boundary instead.
      bool skew = lot.Count >= 3 && PlanLot.Convex(lot) && !PlanLot.IsRect(lot, u1 - u0, d, 50) && g.Min(t => t.Y) > -50;
      if (skew) note = "lô không vuông (" + lot.Count + " cạnh): nhà bám theo ranh lô, cạnh xiên có tường bao riêng";
      else if (n == 4) {
        // For a 4-vertex lot, lo holds the vertices on the frontage line (|Y| < 1) and hi holds
        // the rest, each sorted by X.
        var lo = g.Where(t => Math.Abs(t.Y) < 1).OrderBy(t => t.X).ToList();
        var hi = g.Where(t => Math.Abs(t.Y) >= 1).OrderBy(t => t.X).ToList();
        if (lo.Count == 2 && hi.Count == 2) {
          // The largest axis-aligned rectangle is taken from the inner X bounds and the shallower
          // back corner. Example: lo (0,0),(6000,0) and hi (20,18000),(5990,18030) give u0 20, u1
          // 5990, d 18000, W 5970, and no note because every difference is at most 50.
          u0 = Math.Max(lo[0].X, hi[0].X);
          u1 = Math.Min(lo[1].X, hi[1].X);
          d = Math.Min(hi[0].Y, hi[1].Y);
          // The note is added only when a back corner or a side is more than 50 out of square.
          if (Math.Abs(hi[0].Y - hi[1].Y) > 50 || Math.Abs(lo[0].X - hi[0].X) > 50 || Math.Abs(lo[1].X - hi[1].X) > 50)
            note = "lô không vuông: dùng hình chữ nhật lớn nhất nằm trong lô";
        }
      } else note = "lô lõm / nhiều cạnh: dùng khung bao theo mặt tiền";
      // For other lots, W and D come from the bounding extent along the frontage.
      W = u1 - u0;
      D = d;
      // The origin moves along the frontage to u0, so local x = 0 is the left end of the usable
      // width.
      var o = p + ex * u0;
      ox = o.X; oy = o.Y; ux = ex.X; uy = ex.Y;
      // Lots narrower than 3000 or shallower than 6000 are refused. Example: W 2800 is reported as
      // 2.8.
      if (W < 3000 || D < 6000) {
        note = "Lô quá nhỏ (" + (W / 1000).ToString("0.0") + " × " + (D / 1000).ToString("0.0") + " m).";
        return false;
      }
      return true;
    }

    /// <summary>
    /// Rounds to one decimal with no trailing zero, using the invariant culture. Examples: 12.34
    /// gives "12.3" and 5.0 gives "5".
    /// </summary>
    static string N(double v) { return Math.Round(v, 1).ToString("0.#", CI); }
    /// <summary>
    /// Makes a Lisp string literal, with null treated as empty. Backslashes are escaped before
    /// quotes; the other order would double the backslashes added for the quotes.
    /// </summary>
    static string Q(string s) { return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }

    // Lưới trục: theo lưới của phương án, không có thì gom tâm cột
    static List<double[]> AxesOf(PgPlan p, PgFloor f) {
      // Each entry is {1 for an X axis or 0 for a Y axis, position, index within its direction}.
      var r = new List<double[]>();
      List<double> xs, ys;
      // An enabled plan grid wins over column positions.
      if (p.Grid != null && p.Grid.On) {
        xs = p.Grid.Xs.OrderBy(v => v).ToList(); ys = p.Grid.Ys.OrderBy(v => v).ToList();
      } else {
        // With no grid and no columns the floor has no axes.
        if (f.Cols.Count == 0) return r;
        Func<IEnumerable<double>, List<double>> gather = vs => {
          // Sorted column centres open a new axis only when they lie more than 300 past the last
          // kept (rounded) value. Example: centres 1000, 1200, 4000 give axes 1000 and 4000.
          var u = new List<double>(); foreach (var v in vs.OrderBy(v2 => v2)) if (u.Count == 0 || v - u[u.Count - 1] > 300) u.Add(Math.Round(v)); return u; };
        xs = gather(f.Cols.Select(c => (c.X0 + c.X1) / 2)); ys = gather(f.Cols.Select(c => (c.Y0 + c.Y1) / 2));
      }
      for (int i = 0; i < xs.Count; i++) r.Add(new double[] { 1, xs[i], i });
      for (int i = 0; i < ys.Count; i++) r.Add(new double[] { 0, ys[i], i });
      return r;
    }

    // Cửa → block, cao và bệ theo loại
    static void Block(PgOpen q, out string key, out string blk, out string state, ref double h, ref double sill) {
      // Options are read here because villa models apply only when House is 1 and Style is 1.
      PgOpt o = PlanState.Opt;
      // For an opening with no Tag and no Model, the villa model is set on q.Copy() rather than on
      // q, and the copy is what gets looked up below.
      if (q.Tag == null && q.Model == null && o != null && o.House == 1 && o.Style == 1) { var vm = PlanGen.VillaModel(q); if (vm != null) { q = q.Copy(); q.Model = vm; } }
      // key and state are filled by the lookup and passed on to Lisp together with the block name.
      blk = PlanGen.OpenBlock(q, out key, out state);
      // A null block makes the caller skip the opening, and h and sill stay as they came in.
      if (blk == null) return;
      // Free openings keep their own height; only non-windows are forced to sit on the floor.
      if (q.Tag is PgFreeOpen) { if (!PlanGen.IsWindow(q.Kind)) sill = 0; return; }
      // Heights depend on kind; kinds not listed keep the incoming h and sill. Example: SO gets h
      // 1400 and sill 900, so its head is at 2300.
      switch (q.Kind) {
        case "CUA": case "CUAWC": h = 2200; break;
        case "CUA2": case "CUABC": case "CUASAU": h = 2400; break;
        case "CUACHINH": case "CUON": h = 2700; break;
        case "SO": h = 1400; sill = 900; break;
        case "SOWC": h = 600; sill = 1600; break;
      }
      // The TCDD model is never shorter than 2700.
      if (q.Model == "TCDD") h = Math.Max(h, 2700);
    }

    /// <summary>
    /// Returns one list per floor: (title titlePoint index isFirst isLast (walls) (rooms)
    /// (openings) stair-or-nil (columns) (entrance steps) (extra stairs) (z height label) (axes)
    /// (plan corners angle) (editor extras) area). All points are world coordinates and all angles
    /// are radians times 1000.
    /// </summary>
    [LispFunction("vnm-mbtd-data")]
    public object Data(ResultBuffer args) {
      // A failed licence check returns nil to Lisp.
      if (!Lic.LispOk("vnm-mbtd-data")) return null;
      PlanState.Load();
      var p = PlanState.Current;
      if (p == null) return null;
      // A hand-edited plan that still has errors is not drawn at all.
      if (PlanState.Editing && PlanGen.EditHasErrors(p)) return null;
      double ox = PlanState.Ox, oy = PlanState.Oy, ux = PlanState.Ux, uy = PlanState.Uy;
      var a = args == null ? new TypedValue[0] : args.AsArray();
      // Any two numeric arguments become the world origin with an unrotated frame, so a plan can
      // be drawn without a picked lot.
      var nums = a.Where(t => t.Value is double || t.Value is int || t.Value is short).Select(t => Convert.ToDouble(t.Value, CI)).ToList();
      // With no origin passed and no lot picked, the string NOLOT is returned instead of a list.
      if (nums.Count >= 2) { ox = nums[0]; oy = nums[1]; ux = 1; uy = 0; }
      else if (!PlanState.HasLot) return "NOLOT";
      // (vx, vy) is the left perpendicular of the frontage direction, which is the local Y axis in
      // world space.
      double vx = -uy, vy = ux;
      // These statics feed the follow-up functions, which must use the same frame and plan as the
      // drawing just produced.
      dOx = ox; dOy = oy; dUx = ux; dUy = uy; dPlan = p;
      var sb = new StringBuilder("(");
      var storeys = new List<Storey>();
      double z = 0;
      // The dimension and axes flags decide the margins computed below.
      bool dim = PlanState.Flag("dim"), axes = PlanState.Flag("axes");
      var lotPoly = PlanState.LotPoly != null && PlanState.LotPoly.Count >= 3 ? PlanState.LotPoly : null;
      // Opt.To is used both as the lot inset and as the thickness of the skew boundary walls, with
      // 220 when options are missing.
      double to = PlanState.Opt != null ? PlanState.Opt.To : 220;
      // inner is the lot polygon inset by that distance; rooms and openings are tested against it,
      // and walls against the full polygon.
      var inner = lotPoly != null ? PlanLot.Inset(lotPoly, to) : null;
      Func<PgFloor, List<double[]>> axesOf = fl0 => AxesOf(p, fl0);
      // Axis margins are reserved only when axes are on and at least one floor has an axis.
      bool dimA = axes && p.Floors.Any(fl0 => axesOf(fl0).Count > 0);
      double rr = 1500 + (dim ? 3200 : 0);
      // The title goes lower as more annotation is shown. Example with dims and axes: rr is 4700,
      // so tG is min(-4600, -6800) = -6800.
      double tG = -1800; if (dim) tG = -4600; if (dimA) tG = Math.Min(tG, -(rr + 500 + 1600));
      // zG is the dimension and bubble zone beyond the plan edges, and zGrid adds room for the
      // grid annotation.
      bool hasGrid = dim || dimA; double zG = dimA ? rr + 900 : (dim ? 3200 : 0);
      // padY is the gap between floor drawings. Example: with no dims or axes it is 6000; with
      // both it is 3000 + 5600 + 8800 = 17400.
      double zGrid = hasGrid ? zG + 3200 : 0, padY = 3000 + Math.Max(3000, zG) + zGrid;
      // Cut lines start and end this far outside the plan, clear of dimensions and bubbles.
      dCutOut = dimA ? rr + 1300 : (dim ? 3800 : 1500);
      dCutBack = hasGrid ? dCutOut : 1500;
      bool wantC = PlanState.CutsFor(p).Count > 0;
      // With section cuts, the title moves below the cut start and the gap widens. Example with no
      // dims or axes: tG becomes -3800, and padY stays 6000 because 5500 is smaller.
      if (wantC) { tG = Math.Min(tG, -(dCutOut + 2300)); padY = Math.Max(padY, dCutOut + 4000 + dCutBack - 1500); }
      // dStep equals the per-floor shift sh below, so the later functions place their output on
      // the same floor drawings.
      dStep = p.W + padY;
      dTitleY = tG;
      // Floors are drawn left to right along the frontage direction in plan order.
      for (int idx = 0; idx < p.Floors.Count; idx++) {
        var f = p.Floors[idx];
        // Editor elements are added only while editing and only for floors that have elements.
        var eF = PlanState.Editing ? PlanState.Edit : null;
        var eb = eF != null && idx < eF.Floors.Count && eF.Floors[idx].Elems != null && eF.Floors[idx].Elems.Count > 0
          ? ElemGeo.Build(eF, idx, f) : null;
        // Example: W 5000 and padY 6000 put the second floor at local x 11000.
        double sh = idx * (p.W + padY);
        // P maps a local point to world text as origin + (x + sh)·u + y·v. Example: origin (0,0),
        // u (1,0), sh 11000: P(100, 200) gives "11100 200".
        Func<double, double, string> P = (x, y) => N(ox + (x + sh) * ux + y * vx) + " " + N(oy + (x + sh) * uy + y * vy);
        Func<IList<double[]>, string> vs = pl => string.Join(" ", pl.Select(q => P(q[0], q[1])).ToArray());
        // The first and last flags let the Lisp side treat the ground floor and the top floor
        // differently.
        sb.Append("(" + Q(f.Title) + " (" + P(p.W / 2, tG) + ") " + idx + " " + (idx == 0 ? 1 : 0) + " " + (idx == p.Floors.Count - 1 ? 1 : 0));
        sb.Append(" (");
        // Wall list entries have the form ((polygon) thickness lowType exterior).
        foreach (var w in f.Walls) {
          // Each wall starts as one strip covering its full length along its own axis.
          var strips = new List<double[]>(); strips.Add(new double[] { w.AlongX ? w.X0 : w.Y0, w.AlongX ? w.X1 : w.Y1 });
          // CUATM openings count when they share the wall's orientation, lie across it within its
          // thickness plus 1, and have their centre strictly inside its length.
          foreach (var ax in f.Opens.Where(q => q.Kind == "CUATM" && q.AlongX == w.AlongX && (w.AlongX ? q.Y >= w.Y0 - 1 && q.Y <= w.Y1 + 1 && q.X > w.X0 && q.X < w.X1 : q.X >= w.X0 - 1 && q.X <= w.X1 + 1 && q.Y > w.Y0 && q.Y < w.Y1))) {
            double s0 = (w.AlongX ? ax.X : ax.Y) - ax.Width / 2, s1 = s0 + ax.Width;
            // The opening span is cut out of every strip it overlaps, and pieces of 1 or less are
            // dropped. Example: wall X 0–5000 with a 1000-wide opening at 2000 leaves [0,1500] and
            // [2500,5000].
            strips = strips.SelectMany(t => t[1] <= s0 || t[0] >= s1 ? new[] { t } : new[] { new double[] { t[0], s0 }, new double[] { s1, t[1] } }).Where(t => t[1] - t[0] > 1).ToList();
          }
          foreach (var t in strips) {
            // A strip is turned back into a rectangle, with its length on the wall axis and its
            // thickness taken from the wall.
            double a0 = w.AlongX ? t[0] : w.X0, a1 = w.AlongX ? t[1] : w.X1, o0 = w.AlongX ? w.Y0 : t[0], o1b = w.AlongX ? w.Y1 : t[1];
            var rect = PlanLot.Rect(a0, o0, a1, o1b);
            // On a non-rectangular lot, wall pieces outside the lot are cut off; results under 3
            // points or with area under 100 are dropped.
            if (lotPoly != null) { rect = PlanLot.Clip(rect, lotPoly); if (rect.Count < 3 || PlanLot.Area(rect) < 100) continue; }
            // emb marks a low villa wall that touches the plan boundary within 1.
            bool emb = w.Low && p.Villa && (w.X0 < 1 || w.Y0 < 1 || w.X1 > p.W - 1 || w.Y1 > p.D - 1);
            // lowType is 0 for a full wall, 1 for a low wall, and 2 for a low boundary wall on a
            // villa.
            sb.Append("((" + vs(rect) + ") " + N(w.T) + " " + (w.Low ? (emb ? 2 : 1) : 0) + " " + (w.Ext ? 1 : 0) + ")");
          }
        }
        // Tường bao theo cạnh xiên của lô
        if (lotPoly != null) {
          // Only full-height exterior walls define the building footprint used for the skew
          // boundary walls.
          var sbw = f.Walls.Where(w => w.Ext && !w.Low).ToList();
          if (sbw.Count > 0) {
            // fp is the bounding rectangle of those walls.
            var fp = PlanLot.Rect(sbw.Min(w => w.X0), sbw.Min(w => w.Y0), sbw.Max(w => w.X1), sbw.Max(w => w.Y1));
            // Along each edge returned by InnerEdges, a band of thickness to is clipped to the
            // footprint and then to the lot.
            foreach (var e in PlanLot.InnerEdges(lotPoly, p.W, p.D)) {
              var bd = PlanLot.Clip(PlanLot.Clip(PlanLot.Band(e[0], e[1], to), fp), lotPoly);
              // Bands must exceed to times 300 in area, about 300 of length. Example: to 220 needs
              // more than 66000.
              if (bd.Count >= 3 && PlanLot.Area(bd) > to * 300)
                sb.Append("((" + vs(bd) + ") " + N(to) + " 0 1)");
            }
            // Open (Air) cells outside the footprint get low boundary walls with the thickness of
            // the first low wall; without a low wall none are added.
            var lw = f.Walls.FirstOrDefault(w => w.Low);
            // Cells are tested by their centre against fp.
            if (lw != null) foreach (var c in f.Cells.Where(c => c.Air && !PlanLot.Inside(fp, (c.X0 + c.X1) / 2, (c.Y0 + c.Y1) / 2)))
              foreach (var e in PlanLot.InnerEdges(lotPoly, p.W, p.D)) {
                var bd = PlanLot.Clip(PlanLot.Clip(PlanLot.Band(e[0], e[1], lw.T), PlanLot.Rect(c.X0, c.Y0, c.X1, c.Y1)), lotPoly);
                if (bd.Count >= 3 && PlanLot.Area(bd) > lw.T * 300)
                  sb.Append("((" + vs(bd) + ") " + N(lw.T) + " 1 0)");
              }
          }
        }
        // Editor walls go into the same wall list before it closes.
        if (eb != null) MbtdElems.Walls(sb, eF, idx, eb, vs, f.Height);
        sb.Append(")");
        sb.Append(" (");
        // Room entries have the form (kind name area (polygon) (labelPoint) furnitureKind miss air
        // [userFurnitureRef]).
        foreach (var c in f.Cells) {
          // Corridors, stairs, THONG cells, unnamed cells, and cells with a net side under 300 get
          // no room entry.
          if (c.Kind == "COR" || c.Kind == "THANG" || c.Kind == "THONG" || c.Name == "" || c.NetW < 300 || c.NetD < 300) continue;
          // Maps the cell kind to a furniture set name. SHC counts as a living room only when both
          // net sides are at least 2000, and any other kind maps to "".
          string fk = c.Kind == "PN" ? "PN" : (c.Kind == "WC" || c.Kind == "WCR") ? "WC" : c.Kind == "ANBEP" ? "BEP+AN" : c.Kind == "BEP" ? "BEP" : c.Kind == "AN" ? "AN" : (c.Kind == "KHACH" || (c.Kind == "SHC" && Math.Min(c.NetW, c.NetD) >= 2000)) ? "KHACH" : "";
          string bw = fk;
          // Cells in the same room group that carry user furniture replace the standard set. Their
          // indices travel as "floor:i,j", which is the form vnm-mbtd-furn parses.
          var mine = PlanGen.RoomGroup(f, c).Where(x => x.Furn != null && x.Furn.Count > 0).Select(x => f.Cells.IndexOf(x)).ToList();
          bool hasUser = mine.Count > 0; if (hasUser) bw = "USER";
          bool miss = c.Kind == "KHACH" || c.Kind == "ANBEP" || c.Kind == "AN" || c.Kind == "SHC";
          // The label point starts at the net centre; nx0 is its X and nx1 is its Y.
          double nx0 = (c.NX0 + c.NX1) / 2, nx1 = (c.NY0 + c.NY1) / 2;
          var door = f.Opens.FirstOrDefault(q => ReferenceEquals(q.CB, c) && q.Kind != "SO" && q.Kind != "SOWC");
          // For furnished rooms other than WC, the label moves to 45% of the way from the door to
          // the centre. Example: door X 1000 and centre 3000 give 1900.
          if (door != null && bw != "" && bw != "WC") { nx0 = door.X + (nx0 - door.X) * 0.45; nx1 = door.Y + (nx1 - door.Y) * 0.45; }
          // Đa giác phòng, cắt theo lô khi lô không vuông
          var cp = PlanGen.RoomPoly(f, c);
          var poly = new List<double[]>();
          // RoomPoly returns a flat x,y list that is paired into points; a lone trailing value is
          // ignored.
          for (int i = 0; i + 1 < cp.Count; i += 2) poly.Add(new double[] { cp[i], cp[i + 1] });
          // Area plus Extra is scaled by 100 for the text sent to Lisp.
          double a2 = (c.Area + c.Extra) * 100;
          // Room polygons are clipped only on a non-rectangular lot.
          if (lotPoly != null && poly.Count >= 3) {
            var pM = PlanLot.Area(poly);
            var cl = PlanLot.Clip(poly, inner);
            // A room whose clipped part is degenerate or under 300000 in area is left out.
            if (cl.Count < 3 || PlanLot.Area(cl) < 300000) continue;
            // Clipping counts only if it removes more than 0.5% of the area; otherwise the
            // original polygon and area are kept.
            if (PlanLot.Area(cl) < pM * 0.995) {
              // The area is scaled by the kept fraction. Example: 12e6 clipped to 9e6 multiplies
              // a2 by 0.75.
              a2 *= PlanLot.Area(cl) / pM; poly = cl;
              // A label left outside the clipped polygon moves to the polygon's centroid.
              if (!PlanLot.Inside(cl, nx0, nx1)) { var ce = PlanLot.Centroid(cl); nx0 = ce[0]; nx1 = ce[1]; }
            }
          }
          var poly2 = poly;
          var pstr = poly2.Select(q => P(q[0], q[1])).ToList();
          // The optional last item is present only for rooms with user furniture.
          sb.Append("(" + Q(c.Kind) + " " + Q(c.Name) + " " + N(a2) + " (" + string.Join(" ", pstr.ToArray()) + ") (" + P(nx0, nx1) + ") " + Q(bw)
            + " " + (miss ? 1 : 0) + " " + (c.Air ? 1 : 0)
            + (hasUser ? " " + Q(idx + ":" + string.Join(",", mine.Select(x => x.ToString(CI)).ToArray())) : "") + ")");
        }
        // Editor rooms are written into the same list before it closes.
        if (eb != null) MbtdElems.Rooms(sb, eb, P);
        sb.Append(")");
        sb.Append(" (");
        foreach (var q in f.Opens) {
          // Opening list entries have the form (kind key block width height sill (centre)
          // (faceGrip) (hingePoint) wallThickness state).
          double h = q.Height, sill = q.Sill;
          string key, blk, state; Block(q, out key, out blk, out state, ref h, ref sill);
          // Openings without a block are not drawn.
          if (blk == null) continue;
          // Cửa phải nằm trọn trong lô
          if (inner != null) {
            // dd is half the width along the wall, and dn (half the wall thickness plus 1) is the
            // margin handed to the test.
            double dd = q.Width / 2, dn = q.WallT / 2 + 1;
            if (!PlanLot.Inside(inner, q.X - (q.AlongX ? dd : 0), q.Y - (q.AlongX ? 0 : dd), dn)) continue;
            if (!PlanLot.Inside(inner, q.X + (q.AlongX ? dd : 0), q.Y + (q.AlongX ? 0 : dd), dn)) continue;
          }
          // (nrx, nry) is the wall normal: Y for openings along X, and X otherwise.
          double nrx = q.AlongX ? 0 : 1;
          double nry = q.AlongX ? 1 : 0;
          int inDir = q.Into;
          // Without an explicit Into, the opening faces the cell CB, by comparing that cell's
          // centre with the opening position.
          if (inDir == 0 && q.CB != null) inDir = q.AlongX ? (q.CB.Cy > q.Y ? 1 : -1) : (q.CB.Cx > q.X ? 1 : -1);
          // Any remaining undecided direction defaults to +1.
          if (inDir == 0) inDir = 1;
          // The grip sits on the wall face on the inward side. Example: opening at Y 0, wall 220,
          // CB centre above, gives gy 110.
          double gx = q.X + nrx * inDir * (q.WallT / 2), gy = q.Y + nry * inDir * (q.WallT / 2);
          double jax = q.AlongX ? 1 : 0;
          double jay = q.AlongX ? 0 : 1;
          // Hinge 0 counts as -1, so unset openings hinge at their low end.
          int sgn = q.Hinge == 0 ? -1 : q.Hinge;
          // Example: X 1000, width 900, hinge 0 gives a hinge point at X 550.
          double hpx = q.X + jax * sgn * q.Width / 2;
          double hpy = q.Y + jay * sgn * q.Width / 2;
          // Centre, grip and hinge point all go through P, so they carry the floor shift.
          sb.Append("(" + Q(q.Kind) + " " + Q(key) + " " + Q(blk) + " " + N(q.Width) + " " + N(h) + " " + N(sill)
            + " (" + P(q.X, q.Y) + ") (" + P(gx, gy) + ") (" + P(hpx, hpy)
            + ") " + N(q.WallT) + " " + Q(state) + ")");
        }
        if (eb != null) MbtdElems.Opens(sb, eb, P);
        sb.Append(")");
        // Specs that carry "Num=0;" are sent with "Num=1;". The angle adds the frame rotation and
        // is scaled by 1000 so N's one-decimal rounding keeps 0.0001 radian precision.
        Func<PgStair, string> stairArgs = s => " (" + Q((s.Spec ?? "").Replace("Num=0;", "Num=1;")) + " (" + P(s.OX, s.OY) + ") "
          + N((s.Ang + Math.Atan2(uy, ux)) * 1000) + ")";
        // A ready-made Spec is used as is; otherwise one is built from the stair fields.
        if (f.Stair != null && f.Stair.Spec != null) sb.Append(stairArgs(f.Stair));
        else if (f.Stair != null) {
          var st = f.Stair;
          // The start point is the first-side X edge, at the Arrive distance from the start end in
          // the Dir direction.
          double hx = st.FirstSide < 0 ? st.X0 : st.X1, hy = st.Dir > 0 ? st.Y0 + st.Arrive : st.Y1 - st.Arrive;
          // hd is the run direction along world v and bd the side direction along world u, both
          // signed by Dir and FirstSide.
          double hdx = st.Dir * vx, hdy = st.Dir * vy; double bdx = -st.FirstSide * ux, bdy = -st.FirstSide * uy;
          // Across stairs swap roles: the run goes along u and the side along v.
          if (st.Across) {
            hx = st.FirstSide < 0 ? st.X1 : st.X0; hy = st.Dir > 0 ? st.Y0 : st.Y1;
            double sg = st.FirstSide < 0 ? -1 : 1; hdx = sg * ux; hdy = sg * uy; bdx = st.Dir * vx; bdy = st.Dir * vy;
          }
          // dir is 0 when bd lies counterclockwise of hd (positive cross product) and 1 otherwise.
          int dir = (-hdy * bdx + hdx * bdy > 0) ? 0 : 1;
          // An even riser count is raised by one. Example: 18 becomes 19.
          int n = st.Risers % 2 == 0 ? st.Risers + 1 : st.Risers;
          // View is 1 for the bottom floor, 3 for the top floor, and 2 for floors in between.
          int view = st.Bottom ? 1 : (st.Top ? 3 : 2);
          string STs = "Kind=" + st.Kind + ";Turn=" + st.Turn + ";K180=" + (st.Winders > 0 ? st.Winders : 5) + ";Dir=" + dir
            + ";N=" + n + ";H=" + N(f.Height) + ";W=" + N(st.Flight)
            + ";B=" + N(st.Tread) + ";Land=" + N(st.Land) + ";Gap=" + N(st.Gap)
            + ";Draw=0;View=" + view + ";Dim=0;Lvl=0";
          // Heading angle in world space, scaled by 1000 like the ready-made specs.
          sb.Append(" (" + Q(STs) + " (" + P(hx, hy) + ") " + N(Math.Atan2(hdy, hdx) * 1000) + ")");
        } else sb.Append(" nil");
        sb.Append(" (");
        // Column entries are plain polygons.
        foreach (var q in f.Cols) {
          var poly = PlanLot.Rect(q.X0, q.Y0, q.X1, q.Y1);
          // Round columns take their radius from the X width only.
          if (q.Round) {                                                  // cột tròn: 24 cạnh
            var cx = (q.X0 + q.X1) / 2.0; var cy = (q.Y0 + q.Y1) / 2.0; var cr = (q.X1 - q.X0) / 2.0;
            // 24 points spaced π/12 apart approximate the circle.
            poly = Enumerable.Range(0, 24).Select(k => new double[] { cx + cr * Math.Cos(k * Math.PI / 12), cy + cr * Math.Sin(k * Math.PI / 12) }).ToList();
          }
          // Columns that lose 10% or more of their area to the lot clip are dropped.
          if (lotPoly != null) { var aF = PlanLot.Area(poly); poly = PlanLot.Clip(poly, lotPoly); if (poly.Count < 3 || PlanLot.Area(poly) < 0.9 * aF) continue; }
          sb.Append("(" + vs(poly) + ")");
        }
        if (eb != null) MbtdElems.Cols(sb, eF, idx, eb, vs);
        sb.Append(")");
        sb.Append(" (");
        // Entrance steps are written for each TM cell, as ((corner) angle width depth).
        foreach (var c in f.Cells.Where(c => c.Kind == "TM")) {
          var op = f.Opens.FirstOrDefault(o => o.Kind == "CUATM" && (ReferenceEquals(o.CB, c) || ReferenceEquals(o.CA, c)));
          double tw = c.NX1 - c.NX0, th = c.NY1 - c.NY0;
          // A cell with no CUATM door, or with a net side under 1150, gets no steps.
          if (op == null || tw < 1150 || th < 1150) continue;
          // Sizes are floored to 10 and clamped to 1200–2200. Example: 2345 becomes 2200 and 1175
          // becomes 1200.
          Func<double, double> tsnap = v2 => Math.Max(1200, Math.Min(2200, Math.Floor(v2 / 10) * 10));
          double rtw, rth, cwx, cwy, udx, udy;
          // For a door on a front or back side the step width follows the cell's X size; otherwise
          // the two sizes swap.
          if (op.AlongX) { // cửa ở cạnh TRƯỚC/SAU, bậc chạy ngang
            rtw = tsnap(tw); rth = tsnap(th);
            // A door in the front half runs the steps toward +X from the bottom edge, and one in
            // the back half toward -X from the top; in both cases the steps are centred across the
            // cell.
            if (op.Y < (c.NY0 + c.NY1) / 2) { udx = 1; udy = 0; cwx = c.NX0 + (tw - rtw) / 2; cwy = c.NY0 + rth; }
            else { udx = -1; udy = 0; cwx = c.NX1 - (tw - rtw) / 2; cwy = c.NY1 - rth; }
          } else { // cửa ở cạnh TRÁI/PHẢI, bậc chạy dọc
            // For side doors the same idea is turned: a door in the right half gives +Y and one in
            // the left half gives -Y.
            rtw = tsnap(th); rth = tsnap(tw);
            if (op.X > (c.NX0 + c.NX1) / 2) { udx = 0; udy = 1; cwx = c.NX1 - rth; cwy = c.NY0 + (th - rtw) / 2; }
            else { udx = 0; udy = -1; cwx = c.NX0 + rth; cwy = c.NY1 - (th - rtw) / 2; }
          }
          // The local run direction is turned into world space before its angle is taken.
          double uvx = udx * ux + udy * vx, uvy = udx * uy + udy * vy;
          sb.Append("((" + P(cwx, cwy) + ") " + N(Math.Atan2(uvy, uvx) * 1000) + " " + N(rtw) + " " + N(rth) + ")");
        }
        sb.Append(")");
        sb.Append(" (");
        // Extra stairs are written only when they carry a Spec.
        foreach (var st in f.Stairs.Where(x => x.Spec != null)) sb.Append(stairArgs(st));
        sb.Append(")");
        // A floor with no height of its own uses H1 for the ground floor and Hn above it.
        double h2 = f.Height > 0 ? f.Height : (idx == 0 ? PlanState.Opt.H1 : PlanState.Opt.Hn);
        // Floors whose title contains TUM get the label TUM; the others are numbered T1, T2 and so
        // on.
        bool isTum = f.Title != null && f.Title.ToUpperInvariant().Contains("TUM");
        string label = isTum ? "TUM" : ("T" + (idx + 1));
        // z is the floor level: the sum of the heights of the floors below.
        sb.Append(" (" + N(z) + " " + N(h2) + " " + Q(label) + ")");
        sb.Append(" (");
        // Trục: tên, hai đầu, (bong bóng khi có dim)
        if (axes) {
          foreach (var ax in axesOf(f)) {
            // X axes are vertical lines from -rr to D + 600 with the bubble at D + rr; Y axes run
            // from -rr to W + 600.
            bool isX = ax[0] > 0;
            double av = ax[1];
            string an = PgGrid.AxName(isX, (int)ax[2]);
            string bub = hasGrid ? " (" + (isX ? P(av, p.D + rr) : P(p.W + rr, av)) + ")" : "";
            if (isX) sb.Append("(" + Q(an) + " (" + P(av, -rr) + ") (" + P(av, p.D + 600) + ")" + bub + ")");
            else sb.Append("(" + Q(an) + " (" + P(-rr, av) + ") (" + P(p.W + 600, av) + ")" + bub + ")");
          }
        }
        sb.Append(")");
        // The plan rectangle corners and the frame angle let the Lisp side place the floor
        // outline.
        sb.Append(" ((" + P(0, 0) + ") (" + P(p.W, 0) + ") (" + P(p.W, p.D) + ") (" + P(0, p.D) + ") " + N(Math.Atan2(uy, ux) * 1000) + ")");
        // Editor extras go here, or an empty list when there is no editor geometry.
        sb.Append(" (" + (eb != null ? MbtdElems.Extra(eF, idx, eb, vs, P) : "") + ")");
        // Floor area in m², rounded to 2 decimals: rectangle areas of cells that are not Air,
        // THONG or GT, divided by 1e6. Example: one 5000 by 4000 cell gives 20.
        sb.Append(" " + N(Math.Round(f.Cells.Where(c => !c.Air && c.Kind != "THONG" && c.Kind != "GT").Sum(c => (c.X1 - c.X0) * (c.Y1 - c.Y0)) / 1000000.0, 2)));
        sb.Append(")");
        // Margins of the storey region. Example with no dims, axes or cuts: bl = br = bt = 1800.
        double bl = Math.Max(Math.Max(1500, zG + 500), dCutOut + 300);
        double br = Math.Max(Math.Max(1500, zGrid + 500), dCutBack + 300);
        double bt = hasGrid ? Math.Max(Math.Max(2400, zG + 500), dCutBack + 900) : br;
        // Region box in local coordinates, from 1200 below the title up to the top margin.
        var bbx = new[] { new double[] { -bl, tG - 1200 },
          new double[] { p.W + br, tG - 1200 },
          new double[] { p.W + br, p.D + bt },
          new double[] { -bl, p.D + bt } };
        // Corners go to world space with the floor shift; their min and max give an axis-aligned
        // box, so a rotated frame yields a larger box than the plan.
        var cu = new double[4]; var cv = new double[4];
        for (int k = 0; k < 4; k++) {
          cu[k] = ox + (bbx[k][0] + sh) * ux + bbx[k][1] * vx;
          cv[k] = oy + (bbx[k][0] + sh) * uy + bbx[k][1] * vy;
        }
        // Elev is in metres; the storey origin is the floor's shifted plan origin.
        storeys.Add(new Storey { Name = isTum ? "Tum" : "Tầng " + (idx + 1), Elev = z / 1000.0, HasRegion = true,
          X0 = cu.Min(), Y0 = cv.Min(), X1 = cu.Max(), Y1 = cv.Max(),
          Ox = ox + sh * ux, Oy = oy + sh * uy });
        // z accumulates only after the storey is recorded, so each storey gets the level of its
        // own floor.
        z += h2;
      }
      // The final entry carries the total height and no region.
      storeys.Add(new Storey { Name = "Mái", Elev = z / 1000.0 });  // tổng cao
      // dStoreys is replaced only after every floor is done; an exception partway leaves the
      // previous list.
      dStoreys = storeys;
      sb.Append(")");
      return sb.ToString();
    }

    /// <summary>
    /// Defaults used until vnm-mbtd-data sets them for the current annotation.
    /// </summary>
    static double dCutOut = 1500, dCutBack = 1500;

    /// <summary>
    /// For each cut returns (name start end look titlePoint (floor offsets)): the cut line crosses
    /// the plan with the margins from vnm-mbtd-data, and the offsets repeat it on floors 2 onward.
    /// </summary>
    [LispFunction("vnm-mbtd-cuts")]
    public object Cuts(ResultBuffer args) {
      if (!Lic.LispOk("vnm-mbtd-cuts")) return null;
      try {
        // The plan and frame come from the last vnm-mbtd-data call.
        var p = dPlan;
        if (p == null) return null;
        // No cuts returns nil.
        var cuts = PlanState.CutsFor(p);
        if (cuts.Count == 0) return null;
        double ux = dUx, uy = dUy, vx = -uy, vy = ux;
        double ox = dOx, oy = dOy;
        Func<double, double, double[]> P2 = (x, y) => new[] { ox + x * ux + y * vx, oy + x * uy + y * vy };
        // Total height plus 900, counting floors without a height as 3300.
        double h = p.Floors.Sum(f => f.Height > 0 ? f.Height : 3300) + 900;
        var sb = new StringBuilder("(");
        double done = 0;
        foreach (var k in cuts) {
          // AlongY cuts run in the depth direction at x = Pos; the others run across the width at
          // y = Pos.
          var o = k.AlongY ? P2(k.Pos, -dCutOut) : P2(-dCutOut, k.Pos);
          var po = k.AlongY ? P2(k.Pos, p.D + dCutBack) : P2(p.W + dCutBack, k.Pos);
          // The look vector is Look times the axis perpendicular to the cut line.
          double lx = k.AlongY ? k.Look * ux : k.Look * vx, ly = k.AlongY ? k.Look * uy : k.Look * vy;
          // span is the cut line length: the plan side plus both margins.
          double span = (k.AlongY ? p.D : p.W) + dCutBack + dCutOut;
          // Section titles form a row below the floor titles; done holds the accumulated spacing.
          var pt = P2(done, dTitleY - 7000 - h);
          // Each section takes its span plus 9000 along the row.
          done += span + 9000;
          // The name is written twice, so cut A is named "A-A".
          sb.Append("(" + Q(k.Name + "-" + k.Name) + " (" + N(o[0]) + " " + N(o[1]) + ") (" + N(po[0]) + " " + N(po[1])
            + ") (" + N(lx) + " " + N(ly) + ") (" + N(pt[0]) + " " + N(pt[1]) + ") (");
          // Offsets start at floor 2, each one dStep further along u.
          for (int i = 1; i < p.Floors.Count; i++) sb.Append("(" + N(i * dStep * ux) + " " + N(i * dStep * uy) + ")");
          sb.Append("))");
        }
        sb.Append(")");
        return sb.ToString();
      } catch (Exception e) { RibbonUi.Log("vnm-mbtd-cuts: " + e); return null; }
    }

    /// <summary>
    /// Returns (name start end look titlePoint depth) for each elevation, laid out in a row below
    /// the plans and below the sections if there are any.
    /// </summary>
    [LispFunction("vnm-mbtd-elevs")]
    public object Elevs(ResultBuffer args) {
      if (!Lic.LispOk("vnm-mbtd-elevs")) return null;
      try {
        var p = dPlan;
        // Works only while the elev flag is on.
        if (p == null || !PlanState.Flag("elev")) return null;
        // ElevN 1 gives the front only, 2 or 3 add the back, and 4 or more add both sides.
        int n = PlanState.ElevN;
        double ux = dUx, uy = dUy, vx = -uy, vy = ux, ox = dOx, oy = dOy;
        // Elevation lines run 1200 outside the plan.
        double to = 1200;
        Func<double, double, double[]> P2 = (x, y) => new[] { ox + x * ux + y * vx, oy + x * uy + y * vy };
        // Same total height rule as the sections.
        double h = p.Floors.Sum(f => f.Height > 0 ? f.Height : 3300) + 900;
        // Example: three default floors give h 10800; with dTitleY -1800, rowY is -19600.
        double rowY = dTitleY - 7000 - h;
        bool tt = PlanState.CutsFor(p).Count > 0;
        // With sections the row drops by another h + 12000. Example: -19600 becomes -42400.
        if (tt) rowY -= h + 12000;
        var fs = new List<Tuple<string, double[], double[], double[], double>>();
        // The front view looks along +v from a line in front of the plan; the depth is D plus
        // twice the offset.
        fs.Add(Tuple.Create("MẶT ĐỨNG CHÍNH", new[] { -to, -to }, new[] { p.W + to, -to }, new[] { 0.0, 1.0 }, p.D + 2 * to));
        // The back view runs its line right to left and looks along -v.
        if (n >= 2) fs.Add(Tuple.Create("MẶT ĐỨNG SAU", new[] { p.W + to, p.D + to }, new[] { -to, p.D + to }, new[] { 0.0, -1.0 }, p.D + 2 * to));
        if (n >= 4) {
          fs.Add(Tuple.Create("MẶT ĐỨNG BÊN TRÁI", new[] { -to, p.D + to }, new[] { -to, -to }, new[] { 1.0, 0.0 }, p.W + 2 * to));
          fs.Add(Tuple.Create("MẶT ĐỨNG BÊN PHẢI", new[] { p.W + to, -to }, new[] { p.W + to, p.D + to }, new[] { -1.0, 0.0 }, p.W + 2 * to));
        }
        var sb = new StringBuilder("(");
        double dx = 0;
        // Titles go left to right, each advancing by the line length plus 9000.
        foreach (var fdd in fs) {
          var o = P2(fdd.Item2[0], fdd.Item2[1]); var a = P2(fdd.Item3[0], fdd.Item3[1]);
          // The look direction is turned from local to world axes.
          double dlx = fdd.Item4[0] * ux + fdd.Item4[1] * vx, dly = fdd.Item4[0] * uy + fdd.Item4[1] * vy;
          double len = Math.Sqrt((fdd.Item3[0] - fdd.Item2[0]) * (fdd.Item3[0] - fdd.Item2[0])
            + (fdd.Item3[1] - fdd.Item2[1]) * (fdd.Item3[1] - fdd.Item2[1]));
          var pt = P2(dx, rowY); dx += len + 9000;
          sb.Append("(" + Q(fdd.Item1)
            + " (" + N(o[0]) + " " + N(o[1]) + ") (" + N(a[0]) + " " + N(a[1])
            + ") (" + N(dlx) + " " + N(dly) + ") (" + N(pt[0]) + " " + N(pt[1])
            + ") " + N(fdd.Item5) + ")");
        }
        sb.Append(")");
        return sb.ToString();
      } catch (Exception e) { RibbonUi.Log("vnm-mbtd-elevs: " + e); return null; }
    }

    /// <summary>
    /// Returns ((count c0 c1 c2 c3 (tread lines))) for the front steps, or nil when the steps flag
    /// is off or no steps fit.
    /// </summary>
    [LispFunction("vnm-mbtd-steps")]
    public object Steps(ResultBuffer args) {
      if (!Lic.LispOk("vnm-mbtd-steps")) return null;
      try {
        var p = dPlan;
        if (p == null || p.Floors.Count == 0 || !PlanState.Flag("steps")) return null;
        var a = args == null ? new TypedValue[0] : args.AsArray();
        // The first argument is L, with -450 when none is passed.
        double L = a.Length > 0 ? Convert.ToDouble(a[0].Value, CI) : -450;
        double ux = dUx, uy = dUy, vx = -uy, vy = ux;
        double ox = dOx, oy = dOy;
        Func<double, double, string> P2 = (x, y) => "(" + N(ox + x * ux + y * vx) + " " + N(oy + x * uy + y * vy) + ")";
        int nS; double x0, y0, x1, y1;
        // FreeFrontSteps fills the count and a local rectangle.
        if (!PlanGen.FreeFrontSteps(p, L, out nS, out x0, out y0, out x1, out y1)) return null;
        var sb = new StringBuilder("(");
        // The four corners go counterclockwise from (x0, y0).
        sb.Append("(" + nS + " " + P2(x0, y0) + " " + P2(x1, y0) + " " + P2(x1, y1) + " " + P2(x0, y1) + " (");
        // One line per inner tread, 300 apart, going toward -y from y0. Example: three steps give
        // lines at y0-300 and y0-600.
        for (int k = 1; k < nS; k++) sb.Append("(" + P2(x0, y0 - k * 300) + " " + P2(x1, y0 - k * 300) + ")");
        sb.Append("))");
        sb.Append(")");
        return sb.ToString();
      } catch (Exception e) { RibbonUi.Log("vnm-mbtd-steps: " + e); return null; }
    }

    // Chữ ký tầng: "Tên;X0;Y0;X1;Y1" đã làm tròn.
    internal static string StoreySig(Storey t) {
      // Rounding lets a stored region match again despite tiny float differences; the numbers are
      // written with default formatting.
      return t.Name + ";" + Math.Round(t.X0) + ";" + Math.Round(t.Y0) + ";" + Math.Round(t.X1) + ";" + Math.Round(t.Y1);
    }

    /// <summary>
    /// A storey counts as architectural when flagged Arch or when its signature was written by
    /// vnm-mbtd-tang.
    /// </summary>
    internal static bool ArchStorey(Storey t, HashSet<string> own) {
      return t.Arch || own.Contains(StoreySig(t));
    }

    internal static HashSet<string> OwnStoreys(Project prj) {
      string s = null;
      // With no project or no key, s stays null and the set is empty.
      if (prj != null) prj.S.TryGetValue("mbtd_tang", out s);
      // Signatures are joined with '~'; empty pieces are dropped.
      return new HashSet<string>((s ?? "").Split('~').Where(x => x != ""));
    }

    /// <summary>
    /// Copies the last storey list into the project storey table, unless the project already has
    /// region storeys that this command did not write.
    /// </summary>
    [LispFunction("vnm-mbtd-tang")]
    public object Tang(ResultBuffer args) {
      if (!Lic.LispOk("vnm-mbtd-tang")) return null;
      try {
        // Needs vnm-mbtd-data to have run in this session.
        if (dStoreys == null || dStoreys.Count == 0) return null;
        var d = Application.DocumentManager.MdiActiveDocument.Database;
        var prj = Cmds.Open(d);
        var having = Storeys.Get(prj);
        // Chỉ ghi đè bảng TANG khi bản vẽ chưa có tầng khác do người dùng khai báo
        Func<Storey, string> sig = StoreySig;
        var own = OwnStoreys(prj);
        // Storeys written by an earlier run are recognised by signature and may be replaced; any
        // other region storey blocks the write.
        if (having.Any(t => t.HasRegion && !own.Contains(sig(t))))
          return "Bản vẽ đã khai báo tầng (TANG) khác — giữ nguyên; MCAT cắt theo khai báo đó (muốn dùng cao tầng của mặt bằng vừa vẽ: sửa bằng TANG).";
        // Clones are stored, so later runs that replace dStoreys do not reach the saved table
        // through these entries.
        Storeys.Set(prj, dStoreys.Select(t => t.Clone()).ToList());
        // Signatures of the region storeys are recorded so the next run can replace them.
        prj.S["mbtd_tang"] = string.Join("~", dStoreys.Where(t => t.HasRegion).Select(sig).ToArray());
        Storage.Save(d, prj);
        return "Đã khai báo " + dStoreys.Count(t => t.HasRegion) + " tầng (TANG): "
          + string.Join(", ", dStoreys.Select(t => t.Name + " " + Dwg.FmtElev(t.Elev)).ToArray())
          + " — MCAT cắt đúng cao từng tầng.";
      } catch (Exception e) { RibbonUi.Log("vnm-mbtd-tang: " + e); return "Không khai báo được tầng: " + e.Message; }
    }

    [LispFunction("vnm-mbtd-style")]
    public object StyleMbtd(ResultBuffer args) {
      if (!Lic.LispOk("vnm-mbtd-style")) return null;
      // Returns 0 when options are missing.
      PlanState.Load(); return PlanState.Opt == null ? 0 : PlanState.Opt.Style;
    }

    // Sinh mái: mái vẽ tay theo từng tầng, hoặc mái tự động trên tầng mái.
    [LispFunction("vnm-mbtd-roof")]
    public object RoofMbtd(ResultBuffer args) {
      // Each floor's roofs are made by one MakeMbtd call, and the results are joined into one
      // message.
      if (!Lic.LispOk("vnm-mbtd-roof")) return null;
      try {
        var o = PlanState.Opt;
        var p = dPlan;
        // Needs a vnm-mbtd-data run whose storey list covers every floor.
        if (o == null || p == null || p.Floors.Count == 0 || dStoreys == null || dStoreys.Count < p.Floors.Count) return null;
        // Hand-drawn roofs exist only while editing.
        var ed = PlanState.Editing ? PlanState.Edit : null;
        double ux = dUx, uy = dUy, vx = -uy, vy = ux;
        // SortedDictionary keeps floors in ascending order, so roofs are made bottom up.
        var jobs = new SortedDictionary< int, List<Tuple<List<RP>, RoofOpt>> >();  // tầng → danh sách region
        // add moves a local polygon to world space on floor k and marks the roof options; it
        // returns 0 only to fit the Func signature.
        Func<int, List<RP>, RoofOpt, int> add = (k, pl, ro) => {
          double sh = k * dStep;
          // The shift of one floor drawing is handed to the roof code.
          ro.Dx = dStep * ux; ro.Dy = dStep * uy;
          ro.Mbtd = true;
          List<Tuple<List<RP>, RoofOpt>> L;
          if (!jobs.TryGetValue(k, out L)) jobs[k] = L = new List<Tuple<List<RP>, RoofOpt>>();
          L.Add(Tuple.Create(pl.Select(q => new RP(dOx + (q.X + sh) * ux + q.Y * vx, dOy + (q.X + sh) * uy + q.Y * vy)).ToList(), ro));
          return 0;
        };
        if (ed != null) {                  // 1) mái tay
          for (int fi = 0; fi < ed.Floors.Count && fi < p.Floors.Count; fi++) {
            // Floors without ROOF elements are skipped.
            if (ed.Floors[fi].Elems == null || !ed.Floors[fi].Elems.Any(q => q.Kind == "ROOF")) continue;
            foreach (var rg in ElemGeo.Build(ed, fi, p.Floors[fi]).Roofs) {
              var ro = new RoofOpt(); ro.SetKind(rg.Kind);
              // Kind 3 roofs never get gables.
              ro.Gable = rg.Gable && rg.Kind != 3;
              ro.Struct = o.RoofStruct;
              // Kind 4 roofs take their fall direction in world space and drop the walls when
              // there is no gable.
              if (rg.Kind == 4) { ro.Fx = rg.FallX * ux + rg.FallY * vx;
                ro.Fy = rg.FallX * uy + rg.FallY * vy; ro.NoWalls = !rg.Gable; }
              if (rg.Pitch > 0) ro.Pitch = rg.Pitch;
              if (rg.Over >= 0) ro.Over = rg.Over;
              ro.Ped = o.Style == 1;
              // Wall top is the storey level in millimetres plus the element's own Z.
              ro.ZWall = dStoreys[fi].Elev * 1000 + rg.Z;
              // Below is true for every floor except the top one.
              ro.Below = fi + 1 < p.Floors.Count;
              add(fi, rg.Poly.Select(q => new RP(q[0], q[1])).ToList(), ro);
            }
          }
        }
        // The automatic roof goes only on the floor chosen by RoofFloor, and only when that floor
        // has no hand-drawn roof.
        if (o.Roof > 0) {                   // 2) mái tự động theo vết chân
          int fr = PlanGen.RoofFloor(ed, p);
          if (fr >= 0 && !jobs.ContainsKey(fr)) {
          var f = p.Floors[fr];
          // The footprint starts from the non-Air cell rectangles and adds roof rectangles from
          // the editor.
          var foot = f.Cells.Where(c => !c.Air).Select(c => new[] { c.X0, c.Y0, c.X1, c.Y1 }).ToList();
          foot.AddRange(ElemGeo.RoofRects(ed, fr));
          // Footprint receives 600 together with the rectangles and may return several polygons,
          // each becoming a roof.
          foreach (var fp in RoofGeo.Footprint(foot, 600)) {
            var ro = new RoofOpt();
            ro.SetKind(o.Roof);
            ro.Gable = o.RoofGable; ro.Struct = o.RoofStruct;
            if (o.RoofPitch > 0) ro.Pitch = o.RoofPitch;
            if (o.RoofOver >= 0) ro.Over = o.RoofOver;
            // For House 1, the direction is set to -v, toward the frontage.
            if (o.House == 1) { ro.Bfx = -vx; ro.Bfy = -vy; }
            ro.Ped = o.Style == 1;
            // The wall top is the next storey level, capped at the last entry. Example: on the top
            // of three floors this is the total-height entry.
            ro.ZWall = dStoreys[Math.Min(fr + 1, dStoreys.Count - 1)].Elev * 1000;
            add(fr, fp, ro);
          }
          }
        }
        // Returns nil when nothing was queued.
        if (jobs.Count == 0) return null;
        var db = Application.DocumentManager.MdiActiveDocument.Database;
        var made = new List<string>();
        foreach (var kv in jobs) {
          var st = dStoreys[kv.Key];
          // Each roof set is bounded by the region of its floor's storey.
          made.Add(RoofCmds.MakeMbtd(db, new[] { st.X0, st.Y0, st.X1, st.Y1 }, kv.Value));
        }
        return string.Join("\n  ", made.ToArray());
      } catch (Exception e) { RibbonUi.Log("vnm-mbtd-roof: " + e); return "Không vẽ được mái: " + e.Message; }
    }

    [LispFunction("vnm-mbtd-set")]
    public object Set(ResultBuffer args) {
      if (!Lic.LispOk("vnm-mbtd-set")) return null;
      var o = args == null ? new TypedValue[0] : args.AsArray();
      // A missing or non-string argument returns nil and changes nothing.
      var s = o.Length > 0 ? o[0].Value as string : null;
      if (s == null) return null;
      PlanState.Load();
      PlanState.Opt = PgOpt.Parse(s, PgOpt.Typical(3, true));
      // With HasLot false, vnm-mbtd-data returns NOLOT unless given an origin.
      PlanState.HasLot = false; PlanState.LotPoly = null;
      PlanState.RegenerateNow();
      // Returns the same status text as vnm-mbtd-info.
      return Info(null);
    }

    [LispFunction("vnm-mbtd-lot")]
    public object LotTest(ResultBuffer args) {
      if (!Lic.LispOk("vnm-mbtd-lot")) return null;
      var o = args == null ? new TypedValue[0] : args.AsArray();
      PlanState.Load();
      if (o.Length == 0)
        return "W=" + N(PlanState.Opt.W) + " D=" + N(PlanState.Opt.D)
          + " | " + PlanState.LotInfo + " | " + (PlanState.LotPoly == null ? "chu nhat"
          : string.Join(" ", PlanState.LotPoly.Select(q => N(q[0]) + "," + N(q[1])).ToArray()));
      // A non-string argument counts as empty, which resets the lot to a rectangle.
      string s = o[0].Value as string ?? "";   // "x,y x,y ..." hoặc "" (về chữ nhật)
      PlanState.Load();
      // Points are separated by spaces or semicolons; tokens without exactly one comma are
      // skipped.
      var ts = s.Split(new[] { ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
      var poly = PlanLot.Ccw(ts.Select(t => t.Split(',')).Where(t => t.Length == 2)
        .Select(t => new[] { double.Parse(t[0], CI), double.Parse(t[1], CI) }).ToList());
      // The same convexity and rectangle tests as in PickLot decide whether a polygon is kept.
      PlanState.LotPoly = poly.Count >= 3 && PlanLot.Convex(poly) && !PlanLot.IsRect(poly, PlanState.Opt.W, PlanState.Opt.D, 50) ? poly : null;
      // Plans are re-sorted for the new lot and the first one is selected.
      PlanState.Plans = PlanState.LotSort(PlanState.Plans);
      PlanState.Index = 0; PlanState.Fire();
      return PlanState.LotPoly != null ? "lô " + PlanState.LotPoly.Count + " cạnh" : "lô chữ nhật";
    }

    [LispFunction("vnm-mbtd-pick")]
    public object Pick(ResultBuffer args) {
      if (!Lic.LispOk("vnm-mbtd-pick")) return null;
      var o = args == null ? new TypedValue[0] : args.AsArray();
      if (o.Length > 0) {
        int pick = Convert.ToInt32(o[0].Value, CI);
        if (pick >= 1 && pick <= PlanState.Plans.Count) { PlanState.Index = pick - 1; PlanState.Fire(); }
      }
      return Info(null);
    }

    [LispFunction("vnm-mbtd-furn")]
    public object FurnPlace(ResultBuffer args) {
      if (!Lic.LispOk("vnm-mbtd-furn")) return null;
      var a = args == null ? new TypedValue[0] : args.AsArray();
      var s = a.Length > 0 ? a[0].Value as string : null;
      if (s == null || dPlan == null) return 0;
      var kv = s.Split(':');
      // A malformed string or a floor index outside the plan returns 0.
      int fl; if (kv.Length != 2 || !int.TryParse(kv[0], out fl) || fl < 0 || fl >= dPlan.Floors.Count) return 0;
      var p = dPlan; int n = 0;
      foreach (var idx in kv[1].Split(',')) {
        // Bad or out-of-range cell indices are skipped.
        int i; if (!int.TryParse(idx, out i) || i < 0 || i >= p.Floors[fl].Cells.Count) continue;
        var c = p.Floors[fl].Cells[i];
        if (c.Furn == null || c.Furn.Count == 0) continue;
        // Errors are logged per cell, so the other cells are still placed. Without a recorded
        // step, W + 6000 is used, which is the gap with no annotation.
        try { n += MbtdFurn.Place(Application.DocumentManager.MdiActiveDocument.Database, p, fl, c, dOx, dOy, dUx, dUy, dStep > 0 ? dStep : p.W + 6000); }
        catch (Exception e) { RibbonUi.Log("vnm-mbtd-furn: " + e.Message); }
      }
      return n;
    }

    [LispFunction("vnm-mbtd-efurn")]
    public object FurnPlaceFree(ResultBuffer args) {
      if (!Lic.LispOk("vnm-mbtd-efurn")) return null;
      var a = args == null ? new TypedValue[0] : args.AsArray();
      // A non-numeric floor argument becomes -1 and returns 0.
      int fl = a.Length > 0 && (a[0].Value is short || a[0].Value is int || a[0].Value is double)
        ? Convert.ToInt32(a[0].Value, CI) : -1;
      var ed = PlanState.Editing ? PlanState.Edit : null;
      // Editing must be active and the floor must exist in both the editor and the drawn plan.
      if (ed == null || dPlan == null || fl < 0 || fl >= ed.Floors.Count || fl >= dPlan.Floors.Count || ed.Floors[fl].Elems == null) return 0;
      var items = ed.Floors[fl].Elems.Where(q => q.Kind == "FURN" && q.Furn != null).ToList();
      if (items.Count == 0) return 0;
      try { return MbtdFurn.PlaceFree(Application.DocumentManager.MdiActiveDocument.Database,
        items, fl, dOx, dOy, dUx, dUy, dStep > 0 ? dStep : dPlan.W + 6000); }
      catch (Exception e) { RibbonUi.Log("vnm-mbtd-efurn: " + e.Message); return 0; }
    }

    // Điều khiển khung kéo thả từ Lisp (mở/đóng, cờ, mặt cắt, thao tác chuột giả lập, chụp ảnh).
    [LispFunction("vnm-mbtd-edit")]
    public object EditTest(ResultBuffer args) {
        if (!Lic.LispOk("vnm-mbtd-edit")) return null;
        var a = args == null ? new TypedValue[0] : args.AsArray();
        // Actions are matched case-insensitively.
        string act = a.Length > 0 ? (a[0].Value as string ?? "").ToUpperInvariant() : "";
        // Missing arguments read as 0.
        Func<int, double> g = i => a.Length > i ? Convert.ToDouble(a[i].Value, CI) : 0;
        Func<int, int> gi = i => a.Length > i ? Convert.ToInt32(a[i].Value, CI) : 0;
        try {
          // AUTO closes the panel and OPEN opens it; both return status text.
          if (act == "AUTO") { MbtdEdit.Close(); return Info(null); }
          if (act == "OPEN") { MbtdEdit.Open(); return Info(null); }
          if (act == "NOAUTO") { MbtdEdit.NoAutoSave = true; MbEditor.AutoPath = null; return "OK"; }
          // Cut signature: name, D or N for the axis, rounded position and the look sign. Example:
          // cut A along Y at 2500 looking negative gives "AD2500-".
          Func<List<PgCut>, string> sig = cl => string.Join(" ",
            cl.Select(c => c.Name + (c.AlongY ? "D" : "N") + Math.Round(c.Pos).ToString(CI) + (c.Look < 0 ? "-" : "+")).ToArray());
          if (act == "CUTS") {
            // 0 turns cuts off, 1 turns them on with automatic placement, and 2 turns them on with
            // custom placement.
            int fl = gi(1);
            PlanState.SetFlag("cut", fl > 0);
            if (fl > 0) PlanState.CutCustom = fl == 2;
            // An optional count and a cut list string follow.
            if (a.Length > 2 && gi(2) > 0) PlanState.CutN = gi(2);
            if (a.Length > 3) PlanState.CutList = PlanGen.CutsParse(a[3].Value as string ?? "");
            PlanState.Fire();
            return sig(PlanState.CutsFor(PlanState.Current));
          }
          // Flag changes and ELEVN work without the panel open.
          if (act == "FLAG") { PlanState.SetFlag(a[1].Value as string ?? "", Convert.ToString(a[2].Value, CI) == "1"); return "OK"; }
          if (act == "ELEVN") { PlanState.SetFlag("elev", gi(1) > 0); if (gi(1) > 0) PlanState.ElevN = gi(1); return PlanState.Flag("elev") ? "mặt đứng " + PlanState.ElevN : "không mặt đứng"; }
          var g2 = MbtdEdit.Instance;
          // The actions below need an open panel.
          if (g2 == null) return "chưa mở khung";
          // Places the cuts automatically, using the given count or the stored one.
          if (act == "CUTAUTO") { g2.Canvas.AutoPlaceCuts(gi(1) > 0 ? gi(1) : PlanState.CutN); return sig(g2.Edit != null ? g2.Edit.Cuts : new List<PgCut>()); }
          // Clears the stored edit and the built plan, then reloads the panel.
          if (act == "FORGET") { PlanState.Edit = null; PlanState.EditPlan = null; g2.Edit = null; g2.Built = null; g2.Reload(); return "OK"; }
          if (act == "SAVE") { var err = g2.SaveTo(a[1].Value as string ?? ""); return err == null ? "OK" : "LOI " + err; }
          if (act == "LOAD") { var err = g2.LoadFrom(a[1].Value as string ?? "", null); return err == null ? Info(null) : "LOI " + err; }
          if (act == "BOXES") {
            int fl = gi(1); if (g2.Edit == null || fl < 0 || fl >= g2.Edit.Floors.Count) return "không có tầng";
            Func<double, string> G = v => Math.Round(v).ToString(CI);
            // Lists the boxes on a floor with rounded bounds, marking locked ones with '*'.
            return string.Join("; ", g2.Edit.Floors[fl].Boxes.Select(q => q.Kind + "[" + G(q.X0) + "," + G(q.Y0) + "-" + G(q.X1) + "," + G(q.Y1) + "]" + (q.Lock ? "*" : "")).ToArray());
          }
          if (act == "FURNS") {
            int fl = gi(1); if (g2.Edit == null || fl < 0 || fl >= g2.Edit.Floors.Count) return "không có tầng";
            // Group numbers are shown modulo 1000.
            return string.Join("; ", g2.Edit.Floors[fl].Boxes.Where(q => q.Furn.Count > 0).Select(q => q.Kind + ": "
              + string.Join(" ", q.Furn.Select(f => f.Type + (f.Group != 0 ? "#" + (f.Group % 1000).ToString(CI) : "")).ToArray())).ToArray());
          }
          if (act == "OPENS") {
            var built = g2.Built; int fl = gi(1);
            if (built == null || fl < 0 || fl >= built.Floors.Count) return "không có tầng";
            var sub = new StringBuilder();
            Func<double, string> G = v => Math.Round(v).ToString(CI);
            foreach (var q in built.Floors[fl].Opens) {
              // Lists the built openings with their block lookup; the state is shown only when it
              // differs from "Mặt bằng".
              string key, state; string blk = PlanGen.OpenBlock(q, out key, out state);
              sub.Append(q.Kind + "/" + PlanGen.OpenLeaves(q) + " [" + blk + (state != "Mặt bằng" ? " | " + state : "") + "] "
                + G(q.X) + "," + G(q.Y) + " w" + G(q.Width) + " h" + G(q.Height) + " s" + G(q.Sill)
                + " in" + q.Into + " hg" + q.Hinge);
              double s0, s1;
              // When the free span is known, e0 and e1 are the clear distances from each edge of
              // the opening to the ends of the span.
              if (PlanGen.FreeOpenSpan(built.Floors[fl], q, out s0, out s1)) {
                double c = q.AlongX ? q.X : q.Y;
                sub.Append(" e0=" + G(c - q.Width / 2 - s0) + " e1=" + G(s1 - c - q.Width / 2));
              }
              // Openings with no Tag are marked "(may)".
              sub.Append(q.Tag == null ? " (may)" : "").Append("; ");
            }
            return sub.ToString();
          }
          switch (act) {
            case "FROM": g2.FromProposal(); break;
            case "BLANK": g2.StartBlank(); break;
            // A simulated click at a floor point in plan coordinates.
            case "PICK": { var p = g2.Canvas.Screen(gi(1), g(2), g(3)); g2.Canvas.SimMove(p); g2.Canvas.SimDown(p, false); g2.Canvas.SimUp(p); break; }
            case "PROP":
              if (!g2.SetProp(a[1].Value as string ?? "", Convert.ToString(a[2].Value, CI))) return "không có ô " + a[1].Value;
              break;
            case "FLAG": PlanState.SetFlag(a[1].Value as string ?? "", Convert.ToString(a[2].Value, CI) == "1"); break;
            // Hovers at a point, then R rotates or DEL deletes the item under the pointer.
            case "KEY": { var p = g2.Canvas.Screen(gi(2), g(3), g(4)); g2.Canvas.SimMove(p);
              string kk = (a[1].Value as string ?? "").ToUpperInvariant();
              if (kk == "R") g2.Canvas.RotateHover(); else if (kk == "DEL") g2.Canvas.DeleteHover(); break; }
            case "MENU": {
              var p = g2.Canvas.Screen(gi(1), g(2), g(3));
              // The press uses the second form of SimDown before the menu path is walked.
              g2.Canvas.SimDown(p, true);
              var items = g2.Canvas.Menu.Items; System.Windows.Forms.ToolStripItem hit = null;
              // đường dẫn mục menu, các cấp cách nhau bởi "|"
              foreach (var seg in ((a.Length > 4 ? a[4].Value as string : null) ?? "").Split('|')) {
                // Each '|' segment matches a menu item by the start of its text and steps into its
                // submenu if there is one.
                hit = items.Cast<System.Windows.Forms.ToolStripItem>().FirstOrDefault(i => i.Text.StartsWith(seg));
                if (hit == null) { g2.Canvas.Menu.Close(); return "không có mục " + seg; }
                if (hit is System.Windows.Forms.ToolStripMenuItem && (hit as System.Windows.Forms.ToolStripMenuItem).DropDownItems.Count > 0)
                  items = (hit as System.Windows.Forms.ToolStripMenuItem).DropDownItems;
              }
              // The menu is closed before the click, and also on a missing item.
              g2.Canvas.Menu.Close();
              if (hit != null) hit.PerformClick();
              break; }
            case "DROP": {
              var mc = a[1].Value as string;
              // MCD and MCN start a cut and place it with one click.
              if (mc == "MCD" || mc == "MCN") { g2.Canvas.BeginCut(mc); var p0 = g2.Canvas.Screen(gi(2), g(3), g(4));
                g2.Canvas.SimDown(p0, false); g2.Canvas.SimUp(p0); break; }
              var tr = g2.Canvas.TileRect(a[1].Value as string);
              // When a selected room hides the tile, the room is deselected and the tile is looked
              // up again.
              if (tr.IsEmpty && g2.Canvas.Room != null) { g2.Canvas.SelectRoom(null); tr = g2.Canvas.TileRect(a[1].Value as string); }
              if (tr.IsEmpty) return "không có mô-đun " + a[1].Value;
              // A drag goes from the tile centre through the midpoint to the target.
              var start = new System.Drawing.Point((int)(tr.X + tr.Width / 2), (int)(tr.Y + tr.Height / 2));
              var p = g2.Canvas.Screen(gi(2), g(3), g(4));
              g2.Canvas.SimDown(start, false);
              g2.Canvas.SimMove(new System.Drawing.Point((start.X + p.X) / 2, (start.Y + p.Y) / 2));
              g2.Canvas.SimMove(p);
              g2.Canvas.SimUp(p);
              break; }
            case "ROOM": { var p = g2.Canvas.Screen(gi(1), g(2), g(3)); g2.Canvas.SimDown(p, false); g2.Canvas.SimUp(p);
                return g2.Canvas.Room != null ? "phòng " + g2.Canvas.Room.Cell + " tầng " + (g2.Canvas.Room.Floor + 1) + ": "
                  + string.Join(", ", g2.FurnItems(g2.Canvas.Room.Cell).Select(i => i.Label + " " + i.W + "x" + i.D).ToArray()) : "chưa chọn phòng"; }
            // Drags a furniture item whose label starts with the argument into the selected room.
            case "FURN": {
              if (g2.Canvas.Room == null) return "chưa chọn phòng";
              var items = g2.FurnItems(g2.Canvas.Room.Cell);
              string lb = a[1].Value as string ?? "";
              int fi1 = items.FindIndex(i => i.Label.StartsWith(lb));
              if (fi1 < 0) return "không có món " + lb;
              // Furniture tiles are named "F#" plus the item index.
              var tr = g2.Canvas.TileRect("F#" + fi1); if (tr.IsEmpty) return "không thấy ô " + lb;
              var st = new System.Drawing.Point((int)(tr.X + tr.Width / 2), (int)(tr.Y + tr.Height / 2));
              var p = g2.Canvas.Screen(gi(2), g(3), g(4));
              g2.Canvas.SimDown(st, false);
              g2.Canvas.SimMove(new System.Drawing.Point((st.X + p.X) / 2, (st.Y + p.Y) / 2));
              g2.Canvas.SimMove(p);
              g2.Canvas.SimUp(p);
              break; }
            case "MOVE": {
              var p0 = g2.Canvas.Screen(gi(1), g(2), g(3));
              var p1 = g2.Canvas.Screen(gi(4), g(5), g(6));
              g2.Canvas.SimDown(p0, false);
              // A small move from the press point comes before the move to the target.
              g2.Canvas.SimMove(new System.Drawing.Point(p0.X + 3, p0.Y + 6));
              g2.Canvas.SimMove(p1);
              g2.Canvas.SimUp(p1);
              break; }
            // Renders a copy of the editor into a PNG at the path in argument 1.
            case "SNAP":
              // The form is placed off screen at -4000,-4000 and kept out of the taskbar.
              var ff = new System.Windows.Forms.Form { ClientSize = new System.Drawing.Size(1300, 820),
                StartPosition = System.Windows.Forms.FormStartPosition.Manual, Location = new System.Drawing.Point(-4000, -4000), ShowInTaskbar = false };
              try {
                var ed = new MbEditor { Dock = System.Windows.Forms.DockStyle.Fill };
                // The copy uses the same data providers as the live panel.
                ed.GetOpt = g2.GetOpt; ed.GetProposal = g2.GetProposal; ed.GetLot = g2.GetLot; ed.GetFlag = g2.GetFlag;
                ed.GetCutN = g2.GetCutN; ed.GetDrawCuts = g2.GetDrawCuts;
                if (g2.ManualCut != null) ed.ManualCut = () => { };
                ed.AddFlagBoxes();
                ff.Controls.Add(ed); ff.Show();
                // It shows a clone of the edit, so the live edit is not changed.
                ed.Edit = g2.Edit == null ? null : g2.Edit.Clone(); ed.Reload();
                if (g2.Canvas.Room != null) { ed.FurnItems = g2.FurnItems; ed.Canvas.SelectRoom(g2.Canvas.Room); }
                // DoEvents lets the new form lay out and paint before it is captured.
                System.Windows.Forms.Application.DoEvents();
                var bmp = new System.Drawing.Bitmap(ff.ClientSize.Width, ff.ClientSize.Height);
                try { UiCmds.Snap(ed, bmp, new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height)); bmp.Save(a[1].Value as string, System.Drawing.Imaging.ImageFormat.Png); }
                finally { bmp.Dispose(); }
                ff.Close();
              } finally { ff.Dispose(); }
              // Reports the live panel size, with a marker when it is hidden.
              return "khung " + g2.Width + "x" + g2.Height + (g2.Visible ? "" : " (ẩn)");
          }
          // Actions handled by the switch end here with the editor check state and the plan
          // status.
          var p2 = PlanState.EditPlan;
          return (p2 == null ? "chưa có bố trí" : (PlanGen.EditHasErrors(p2) ? "LỖI" : "OK")) + " | " + Info(null);
        } catch (Exception e) { return "!! " + e.Message; }
    }

    [LispFunction("vnm-mbtd-flags")]
    public object Flags(ResultBuffer args) {
      if (!Lic.LispOk("vnm-mbtd-flags")) return null;
      // Eight characters of 0 or 1 in fixed flag order. Example: furn and dim on gives "10100000".
      return string.Concat(new[] { "furn", "label", "dim", "axes", "cut", "elev", "steps", "sets" }.Select(k => PlanState.Flag(k) ? "1" : "0").ToArray());
    }

    [LispFunction("vnm-mbtd-info")]
    public object Info(ResultBuffer args) {
      if (!Lic.LispOk("vnm-mbtd-info")) return null;
      PlanState.Load();
      var p = PlanState.Current;
      // While editing, the report covers the hand-edited plan instead of the generated list.
      if (PlanState.Editing) {
        if (p == null) return "Tự bố trí: chưa có bố trí — mở khung kéo thả (bảng Thiết kế, mục 4).";
        // Up to three distinct error notes are shown, each prefixed with the floor title without
        // "MẶT BẰNG ".
        if (PlanGen.EditHasErrors(p)) return "Tự bố trí còn lỗi, chưa vẽ: "
          + string.Join("; ", p.Floors.SelectMany(f => f.Notes.Where(n => n.StartsWith("LỖI") || n.StartsWith("Còn chỗ trống"))
            .Select(n => f.Title.Replace("MẶT BẰNG ", "") + " — " + n)).Distinct().Take(3).ToArray());
        return "Tự bố trí: " + p.Summary;
      }
      // With no plan, the stored reason is shown, or a hint to open the palette.
      if (p == null) return PlanState.Why ?? "Chưa có phương án — mở bảng Thiết kế (MBTD).";
      return "Phương án " + (PlanState.Index + 1) + "/" + PlanState.Plans.Count + ": " + p.Summary;
    }
  }
}
