/*
 * Places doors, windows and the stair on a generated floor plan. Openings runs ordered passes over
 * f.Cells: one entry door per listed interior kind, roller doors for XE cells, a front door on
 * bottom floors, doors onto open-air cells, removal of extra doors on GIAT/KHO, then windows. Each
 * pass adds to or reads f.Opens, so the order matters: windows avoid spans already opened, and
 * EntryAlong looks up entry doors placed earlier. DoorOn finds the shared wall span between two
 * cells and fits a door of a given width into it. StairOf builds a PgStair over the merged THANG
 * area from StairCell, with a shape chosen by the variant's Sk.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia {

  public static partial class PlanGen {

    // Bảng cửa theo loại ô: vào từ ô nào (thứ tự ưu tiên) và rộng bao nhiêu.
    static void Openings(PgFloor f, PgOpt o, FloorSpec fs, Variant v) {
      List<PgCell> cs = f.Cells;
      foreach (PgCell c in cs) {
        // Defaults are width 900 and kind CUA; a kind missing from the switch keeps entry null and
        // gets no entry door.
        string[] entry = null; double w = 900; string kd = "CUA";
        switch (c.Kind) {
        case "PN":   entry = new[] { "HALL", "SHC", "COR", "KHACH", "ANBEP", "AN" }; w = 900; break;
        case "WC":   entry = new[] { "COR", "HALL", "SHC", "ANBEP", "AN", "BEP", "GIAT", "PHOI", "KHACH" }; w = ArriveI; kd = "CUAWC"; break;
        case "WCR":  entry = new[] { "PN" }; w = 700; kd = "CUAWC"; break;
        case "THO":  entry = new[] { "HALL", "SHC", "COR", "KHACH" }; w = 1200; kd = "CUA2"; break;
        case "KHO": case "GIAT":
            entry = new[] { "COR", "HALL", "SHC", "ANBEP", "BEP", "KHACH", "PHOI", "GIAT" }; w = 800; break;
        case "BEP":  entry = new[] { "AN", "COR", "HALL" }; w = 900; break;
        case "GARA": entry = new[] { "KHACH", "HALL", "COR" }; w = 900; break;
        case "TM":   entry = new[] { "COR", "HALL", "SHC", "KHACH" }; w = 900; kd = "CUATM"; break;
        }
        // Ext cells get no door of their own; they are handled as part of a touching non-Ext cell
        // of the same kind.
        if (entry == null || c.Ext) continue;
        PgOpen best = null; int bestRank = 99;
        // The cell plus its touching Ext cells form one room, so a door may sit on any of their
        // walls, and cells in this group are never candidates.
        List<PgCell> own = new List<PgCell> { c };
        own.AddRange(cs.Where(x => x.Ext && x.Kind == c.Kind && Touch(x, c)));
        foreach (PgCell n in own) {
          foreach (PgCell m in cs) {
            if (own.Contains(m)) continue;
            // Lower rank is better; e.g. a PN cell next to COR (rank 2) and KHACH (rank 3) gets
            // its door toward COR.
            int rank = Array.IndexOf(entry, m.Kind);
            if (rank < 0) continue;
            if (c.Kind == "WCR") {
              List<PgCell> grp = cs.Where(x => x.Kind == "WCR").ToList();
              if (cs.Any(x => x.Arrival == 1 || x.Kind == "KHACH" || x.Kind == "PN")) rank += 1;
            }
            // Only a strictly better rank is tried, so on ties the first neighbour in cell order
            // keeps the door.
            if (rank >= bestRank) continue;
            PgOpen d = DoorOn(f, o, n, m, w);
            string kf = kd;
            // Width fallbacks: CUA2 drops to a 900 CUA, CUA tries 800 (only from 900 or more) then
            // 700, and CUAWC, GIAT and KHO can go down to 600; if every width fails the neighbour
            // is skipped.
            if (d == null && kd == "CUA2") { d = DoorOn(f, o, n, m, 900); kf = "CUA"; }
            if (d == null && (kd == "CUA" || kf == "CUA") && w >= 900) d = DoorOn(f, o, n, m, 800);
            if (d == null && (kd == "CUA" || kf == "CUA")) d = DoorOn(f, o, n, m, 700);
            if (d == null && (kd == "CUAWC" || c.Kind == "GIAT" || c.Kind == "KHO")) d = DoorOn(f, o, n, m, 600);
            if (d == null) continue;
            // DoorOn has already set CA to the neighbour; CB is reset to c because the door may
            // sit on an Ext part of the room.
            best = d; bestRank = rank; best.Kind = kf; best.CB = c; } }
        // TM doors are recentred on the cell's net span, replacing DoorOn's placement near a
        // corner.
        if (best != null && c.Kind == "TM") {
          if (best.AlongX) best.X = (c.NX0 + c.NX1) / 2; else best.Y = (c.NY0 + c.NY1) / 2; }
        if (best != null) f.Opens.Add(best);
        else f.Notes.Add(c.Name + " chưa có lối vào"); }
      foreach (PgCell c in cs.Where(x => x.Kind == "XE")) {
        // Width is net width minus 200, rounded down to 100 and capped at 3600; e.g. NetW 3150
        // gives 2900, while anything under 2400 is dropped.
        var door = new PgOpen { Kind = "CUON", AlongX = true, X = (c.NX0 + c.NX1) / 2,
          Width = Math.Min(3600, Math.Floor((c.NetW - 200) / 100) * 100), WallT = o.To,
          Y = c.Y0 + o.To / 2, Into = 1, CB = c, Height = 2700 };
        if (door.Width >= 2400) f.Opens.Add(door); }
      // The front cell is the non-Ext cell with the smallest Y0 among those starting within
      // MissTho + 1 of zero.
      PgCell fr = cs.Where(x => !x.Ext && x.Y0 <= MissTho + 1).OrderBy(x => x.Y0).FirstOrDefault();
      if (fr != null && fs.Bottom) {
        // Net width minus 600, rounded down to 100, capped at 3600 for GARA and 3200 otherwise;
        // e.g. NetW 4000 gives 3400, then 3200. A null CA marks it as opening to the outside.
        double dw = Math.Min(Math.Floor((fr.NetW - 600) / 100) * 100, fr.Kind == "GARA" ? 3600 : 3200);
        if (dw >= 1200) {
          var door = new PgOpen { Kind = fr.Kind == "GARA" ? "CUON" : "CUACHINH", AlongX = true,
            X = (fr.NX0 + fr.NX1) / 2, Width = dw, WallT = o.To, Y = fr.Y0 + o.To / 2, Into = 1,
            CA = null, CB = fr, Height = 2700 };
          f.Opens.Add(door); } }
      // Pairs roofed cells with open-air cells; GT, SAN and THONG never get doors, COR only opens
      // to BAL, PHOI or STHUONG, and BAL, STHUONG and PHOI each accept only the listed cell kinds.
      foreach (PgCell c in cs.Where(x => !x.Air && x.Kind != "THANG")) {
        foreach (PgCell n in cs.Where(x => x.Air && x.Kind != "GT" && x.Kind != "SAN" && x.Kind != "THONG")) {
          if (c.Kind == "COR" && n.Kind != "BAL" && n.Kind != "PHOI" && n.Kind != "STHUONG") continue;
          if (n.Kind == "BAL" && c.Kind != "PN" && c.Kind != "THO" && c.Kind != "SHC" && c.Kind != "COR"
              && c.Kind != "HALL") continue;
          if (n.Kind == "STHUONG" && c.Kind != "THO" && c.Kind != "HALL" && c.Kind != "COR")
            continue;
          if (n.Kind == "PHOI" && c.Kind != "GIAT" && c.Kind != "HALL" && c.Kind != "COR")
            continue;
          // Sân sau chỉ mở cửa từ bếp hoặc giặt.
          if (n.Kind == "SANSAU" && c.Kind != "ANBEP" && c.Kind != "BEP" && c.Kind != "GIAT") continue;
          // Skips pairs already joined by a door from n into c, and allows at most one door from
          // any HIEN cell into c.
          if (f.Opens.Any(x => ReferenceEquals(x.CA, n) && ReferenceEquals(x.CB, c))) continue;
          if (n.Kind == "HIEN" && f.Opens.Any(x => ReferenceEquals(x.CB, c) && x.CA != null && x.CA.Kind == "HIEN"))
            continue;
          // BAL doors take net width minus 1200, rounded down and capped at 2400, but never below
          // 800; e.g. NetW 3000 gives 1800.
          double w = n.Kind == "BAL" ? Math.Min(2400, Math.Floor((c.NetW - 1200) / 100) * 100) : 900;
          if (w < 800) w = 800;
          double near = double.NaN;
          // A PN balcony door is 900 wide and aimed at the room's entry door position, so DoorOn
          // places it toward that coordinate rather than the balcony centre.
          if (c.Kind == "PN" && n.Kind == "BAL") {
            w = 900; near = EntryAlong(f, c, n); }
          PgOpen d = DoorOn(f, o, c, n, w, near);
          if (d == null && w > 700) d = DoorOn(f, o, c, n, 700, near);
          if (d == null) continue;
          d.Kind = n.Kind == "BAL" ? "CUABC" : "CUASAU"; d.Height = 2400; f.Opens.Add(d); } }
      // ToList snapshots the list because doors are removed inside the loop; a CUASAU/CUABC door
      // between GIAT or KHO and an open-air cell is dropped when that room already has another
      // opening.
      foreach (var d in f.Opens.Where(q => q.Kind == "CUASAU" || q.Kind == "CUABC").ToList()) {
        PgCell g = d.CA != null && (d.CA.Kind == "GIAT" || d.CA.Kind == "KHO") ? d.CA
                 : d.CB != null && (d.CB.Kind == "GIAT" || d.CB.Kind == "KHO") ? d.CB : null;
        PgCell n = (g == null) ? null : ReferenceEquals(d.CA, g) ? d.CB : d.CA;
        if (g != null && n != null && n.Air) {
          bool hasOther = f.Opens.Any(x => !ReferenceEquals(x, d) && (ReferenceEquals(x.CA, g) || ReferenceEquals(x.CB, g)));
          if (hasOther) f.Opens.Remove(d); } }
      // Cửa sổ trên các mảng tường ra ngoài hoặc ra ô trống.
      foreach (PgCell c in cs.Where(x => !x.Air && x.Kind != "COR" && x.Kind != "THANG"
          && x.Kind != "HALL" && x.Kind != "XE" && x.Kind != "TM" && x.Kind != "TRONG")) {
        // The width cap depends on kind: 600 for WC, 1600 for KHACH, 1400 for PN and SHC, 1200
        // otherwise.
        double min = c.Kind == "WC" ? 600 : c.Kind == "KHACH" ? 1600
          : (c.Kind == "PN" || c.Kind == "SHC" ? 1400 : 1200);
        foreach (PgWall w in f.Walls) {
          double a0, a1, mid; string edge;
          // EdgeOf also returns the span a0..a1 shared with the wall and the wall's centre line,
          // mid.
          if (w.Low || !EdgeOf(c, w, out edge, out a0, out a1, out mid)) continue;
          // Mặt hông sát nhà liền kề không mở cửa sổ.
          bool outer = edge == "L" && Math.Abs(c.X0) < 1 || edge == "R" && Math.Abs(c.X1 - o.W) < 1;
          if (outer && o.Party)
            continue;
          // Only the cell found at the span's midpoint is checked; an open-air cell there still
          // allows a window.
          PgCell adj = Across(f, c, edge, (a0 + a1) / 2);
          if (adj != null && !adj.Air) continue;   // liền kề ô khác: không mở cửa sổ
          // Beside a PN balcony door on this wall, the window keeps the longer side of the span,
          // with 200 clear of the door. E.g. span 0..4000 and a 900 door at 1000 give 350..1650,
          // so a0 becomes 1650. The side must keep 900, and the cap rises to 1600.
          if (adj != null && adj.Kind == "BAL" && c.Kind == "PN") {
            PgOpen hd = f.Opens.FirstOrDefault(x => (x.Kind == "CUABC" || x.Kind == "CUAHIEN")
              && ReferenceEquals(x.CB, c) && ReferenceEquals(x.CA, adj));
            if (hd != null) { double hx = hd.AlongX ? hd.X : hd.Y;
              double h0 = hx - hd.Width / 2 - 200, h1 = hx + hd.Width / 2 + 200;
              if (hd.AlongX != (edge == "F" || edge == "B")
                  || Math.Abs((hd.AlongX ? hd.Y : hd.X) - mid) > 200) hd = null;
              else if (h0 - a0 >= a1 - h1) a1 = h0; else a0 = h1;
              if (hd != null && a1 - a0 < 900) continue;
              if (hd != null) min = 1600; } }
          // A KHACH on the bottom floor gets no window on its F edge.
          if (c.Kind == "KHACH" && fs.Bottom && edge == "F") continue;
          double span = a1 - a0;
          // Span minus 400, rounded down to 100 and capped at min; e.g. span 2000 with cap 1400
          // gives 1600, then 1400.
          double wid = Math.Min(min, Math.Floor((span - 400) / 100) * 100);
          if (wid < MissTho) continue;   // mảng tường quá hẹp
          double cx = (a0 + a1) / 2;
          // Skips the window if any opening on the same wall line (within 200) overlaps its
          // centred extent.
          if (f.Opens.Any(x => x.AlongX == (edge == "F" || edge == "B")
              && Math.Abs((x.AlongX ? x.Y : x.X) - mid) < 200
              && Math.Abs((x.AlongX ? x.X : x.Y) - cx) < (x.Width + wid) / 2))
            continue;
          // WC windows are 600 high on a 1600 sill; all others are 1400 high on a 900 sill.
          var so = new PgOpen { Kind = c.Kind == "WC" ? "SOWC" : "SO",
            AlongX = edge == "F" || edge == "B", Width = wid,
            WallT = w.T, Height = c.Kind == "WC" ? 600 : 1400, Sill = c.Kind == "WC" ? 1600 : 900,
            CB = c, CA = adj };
          if (so.AlongX) { so.X = cx; so.Y = mid; } else { so.X = mid; so.Y = cx; }
          f.Opens.Add(so); } }
    }

    /// <summary>
    /// Fails unless the wall meets one side of c's net rectangle within 2 and overlaps it by at
    /// least 300; F is the low-Y side, B high-Y, L low-X, R high-X.
    /// </summary>
    static bool EdgeOf(PgCell c, PgWall w, out string edge, out double a0, out double a1, out double mid) {
      edge = null; a0 = a1 = mid = 0;
      if (w.AlongX) {
        a0 = Math.Max(c.NX0, w.X0); a1 = Math.Min(c.NX1, w.X1);
        if (a1 - a0 < 300) return false;
        mid = (w.Y0 + w.Y1) / 2;
        if (Math.Abs(w.Y1 - c.NY0) < 2) edge = "F";
        else if (Math.Abs(w.Y0 - c.NY1) < 2) edge = "B";
        else return false;
      } else {
        a0 = Math.Max(c.NY0, w.Y0); a1 = Math.Min(c.NY1, w.Y1);
        if (a1 - a0 < 300) return false;
        mid = (w.X0 + w.X1) / 2;
        if (Math.Abs(w.X1 - c.NX0) < 2) edge = "L";
        else if (Math.Abs(w.X0 - c.NX1) < 2) edge = "R";
        else return false; }
      return true;
    }

    /// <summary>
    /// Matches by gross edges within 1 and strictly inside at, so a point exactly on a cell corner
    /// matches nothing; the first match in cell order wins.
    /// </summary>
    static PgCell Across(PgFloor f, PgCell c, string edge, double at) {
      foreach (PgCell o in f.Cells) {
        if (ReferenceEquals(o, c)) continue;
        if (edge == "F" && Math.Abs(o.Y1 - c.Y0) < 1 && o.X0 < at && at < o.X1) return o;
        if (edge == "B" && Math.Abs(o.Y0 - c.Y1) < 1 && o.X0 < at && at < o.X1) return o;
        if (edge == "L" && Math.Abs(o.X1 - c.X0) < 1 && o.Y0 < at && at < o.Y1) return o;
        if (edge == "R" && Math.Abs(o.X0 - c.X1) < 1 && o.Y0 < at && at < o.Y1) return o; }
      return null; }

    /// <summary>
    /// Returns the entry door's coordinate along the c–n wall, or NaN when none is found, which
    /// makes DoorOn fall back to n's centre.
    /// </summary>
    static double EntryAlong(PgFloor f, PgCell c, PgCell n) {
      bool horiz = Math.Abs(c.Y0 - n.Y1) < 1 || Math.Abs(c.Y1 - n.Y0) < 1;
      PgOpen btw = f.Opens.FirstOrDefault(q => (q.Kind == "CUA" || q.Kind == "CUA2")
        && q.CB != null && q.CB.Kind == c.Kind && (ReferenceEquals(q.CB, c)
          || ((q.CB.Ext || c.Ext) && Touch(q.CB, c))) && !(q.CA != null && q.CA.Kind == c.Kind));
      return btw == null ? double.NaN : horiz ? btw.X : btw.Y; }

    static PgOpen DoorOn(PgFloor f, PgOpt o, PgCell c, PgCell n, double dw) {
      return DoorOn(f, o, c, n, dw, double.NaN); }

    static PgOpen DoorOn(PgFloor f, PgOpt o, PgCell c, PgCell n, double dw, double near) { bool horiz; double pos, s0, s1;
      // The cells must share a gross edge within 1; the usable span is the overlap of both net
      // ranges.
      if (Math.Abs(c.Y0 - n.Y1) < 1 || Math.Abs(c.Y1 - n.Y0) < 1) { horiz = true;
        pos = Math.Abs(c.Y0 - n.Y1) < 1 ? c.Y0 : c.Y1;
        s0 = Math.Max(c.NX0, n.NX0); s1 = Math.Min(c.NX1, n.NX1);
      } else if (Math.Abs(c.X0 - n.X1) < 1 || Math.Abs(c.X1 - n.X0) < 1) { horiz = false;
        pos = Math.Abs(c.X0 - n.X1) < 1 ? c.X0 : c.X1;
        s0 = Math.Max(c.NY0, n.NY0); s1 = Math.Min(c.NY1, n.NY1);
      } else return null;
      // The span must exceed the door by 60; margin is 100 when 200 is spare, otherwise half the
      // spare, e.g. span 1000 and door 900 give 50.
      if (s1 - s0 < dw + 60) return null;
      double margin = s1 - s0 >= dw + 200 ? 100 : (s1 - s0 - dw) / 2;   // cửa nhỏ hơn phòng: căn sát lề
      // The wall must cover the whole span at pos, within 1.
      PgWall wl = f.Walls.FirstOrDefault(w => horiz ? w.AlongX && w.Y0 - 1 <= pos && pos <= w.Y1 + 1 && w.X0 <= s0 + 1 && w.X1 >= s1 - 1
        : !w.AlongX && w.X0 - 1 <= pos && pos <= w.X1 + 1 && w.Y0 <= s0 + 1 && w.Y1 >= s1 - 1);
      if (wl == null) return null;
      double target = !double.IsNaN(near) ? near : horiz ? n.Cx : n.Cy;
      // The door goes to the span end nearer the target (s0 on ties), and Hinge records that end
      // as -1 or +1.
      bool nearHigh = Math.Abs(target - s0) <= Math.Abs(target - s1);
      double pos2 = nearHigh ? s0 + margin + dw / 2 : s1 - margin - dw / 2;
      var d = new PgOpen { AlongX = horiz, Width = dw, WallT = wl.T };
      // Into is +1 when c's centre lies on the higher side of the wall.
      if (horiz) { d.X = pos2; d.Y = (wl.Y0 + wl.Y1) / 2; d.Into = c.Cy > pos ? 1 : -1; }
      else { d.Y = pos2; d.X = (wl.X0 + wl.X1) / 2; d.Into = c.Cx > pos ? 1 : -1; }
      d.Hinge = nearHigh ? -1 : +1;
      d.CA = n; d.CB = c;   // thứ tự ô: (ngoài, trong)
      return d; }

    // ============== thang ==============
    static void StairOf(PgFloor f, PgOpt o, Variant v, FloorSpec fs) {
      // With no THANG cells the floor gets no stair.
      PgCell sc = StairCell(f, o);
      if (sc == null) return;
      var st = new PgStair { X0 = sc.NX0, X1 = sc.NX1, Y0 = sc.NY0, Y1 = sc.NY1,
        Dir = v.Entry, Flight = o.Flight, Risers = Risers(fs.Height) };
      // Every riser has the same height: floor height divided by the riser count.
      st.Riser = fs.Height / st.Risers;
      if (v.Sk == "I") { st.Tread = TreadI; st.Kind = OddRisers(fs.Height) <= 21 ? 0 : 1;
        st.Land = Math.Max(o.Flight, 900); }
      else if (v.Sk == "UL") { st.Tread = 260; st.Kind = 3; st.Turn = 0; st.Land = o.Flight;
        // The gap is whatever net width is left after two flights.
        st.Gap = sc.NX1 - sc.NX0 - 2 * o.Flight; }
      else if (v.Sk == "UT") { st.Tread = 260; st.Kind = 3; st.Turn = 1; st.Across = true;
        st.Gap = 400; st.Land = o.Flight; st.Winders = UtWinders(fs.Height, sc.NX1 - sc.NX0, o.Flight); }
      else {
        st.Tread = 260; st.Kind = 3; st.Turn = v.Sk == "UQ" ? 1 : 0;
        st.Land = Math.Max(o.Flight, 900);
        // Only templates B, D, E and H set an arrival length.
        if (v.Tpl == "B" || v.Tpl == "D" || v.Tpl == "E" || v.Tpl == "H")
          st.Arrive = ArriveU(o);
        // bu rounds the riser count up to odd and hN is half of bu minus 1; e.g. 18 risers give bu
        // 19 and hN 9, and the landing grows to fill the net depth left after Arrive and hN
        // treads.
        if (st.Turn == 0 && v.FillLand) { int bu = st.Risers % 2 == 0 ? st.Risers + 1 : st.Risers;
          int hN = (bu - 1 - 1 + 1) / 2;   // gối tới chân bậc
          st.Land = Math.Max(st.Land, Math.Floor(sc.NY1 - sc.NY0 - st.Arrive - hN * st.Tread)); } }
      // Mirrored variants start the first flight on the +1 side.
      st.FirstSide = v.Mirror ? 1 : -1;
      st.Bottom = fs.Bottom;
      st.Top = fs.Top;
      f.Stair = st; }

    public static PgCell StairCell(PgFloor f, PgOpt o) {
      List<PgCell> stair = f.Cells.Where(x => !x.Air && x.Kind == "THANG").ToList();
      if (stair.Count == 0) return null;
      // Bounding box of every roofed THANG cell, in both gross and net coordinates.
      var r = new PgCell("THANG", stair.Min(x => x.X0), stair.Min(x => x.Y0),
        stair.Max(x => x.X1), stair.Max(x => x.Y1));
      r.NX0 = stair.Min(x => x.NX0); r.NX1 = stair.Max(x => x.NX1);
      r.NY0 = stair.Min(x => x.NY0); r.NY1 = stair.Max(x => x.NY1);
      // Stretches only the Y range, over BAL cells and roofed non-WCR cells whose net start is
      // within 1400 of the stair's and whose net end lies before the stair's.
      foreach (PgCell c in f.Cells.Where(x => x.NY1 < r.NY1 && (x.Kind == "BAL"
          || (!x.Air && Math.Abs(x.NY0 - r.NY0) <= 1400 && x.Kind != "WCR")))) {
        r.Y0 = Math.Min(r.Y0, c.Y0); r.Y1 = Math.Max(r.Y1, c.Y1);
        r.NY0 = Math.Min(r.NY0, c.NY0); r.NY1 = Math.Max(r.NY1, c.NY1); }
      return r; }
  }
}
