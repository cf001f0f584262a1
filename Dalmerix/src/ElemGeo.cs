/*
 * Converts each floor's parametric elements into plan and 3D geometry. Every size, material and
 * label is resolved in the same order: the element's own value, then its library type from
 * ElemLib.Type, then a default for its kind. Build walks a floor's elements and sends each kind to
 * its own builder, which fills a shared ElemOut with solids, openings, rails, roofs, component
 * placements and finally rooms. Component instances are expanded recursively through BuildList.
 * Rooms come from RoomGrid, which rasterises obstacles onto a 25-unit grid, flood-fills from each
 * room's pin and traces the filled cells into a polygon. Hit, SnapPoints and SnapEdges all read an
 * ElemOut that Build has already produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    // Mô hình hoá tham số: chuyển đối tượng ⇄ hình học.
    // Giao diện chỉ nói đối tượng — lắp ghép, phòng, mái, nội thất… engine tự tính.
    public static class ElemGeo
    {
        /// <summary>
        /// Thickness lookup: a positive element T wins, then a positive type T, then a kind
        /// default: SLAB 100, RAIL 60, ROOM 120, any other kind 110. A zero or negative value
        /// counts as unset, so a wall with T = 0 and no type gets 110.
        /// </summary>
        public static double TOf(PgFree e, PgElem el)
        { var t = ElemLib.Type(e, el.Type); return el.T > 0 ? el.T : (t != null && t.T > 0 ? t.T
            : el.Kind == "SLAB" ? 100 : el.Kind == "RAIL" ? 60 : el.Kind == "ROOM" ? 120 : 110); }
        /// <summary>
        /// Width lookup in the same element, type, kind order. DOOR gives 900 and WIN gives 1200;
        /// BEAM and every other kind give 220.
        /// </summary>
        public static double WOf(PgFree e, PgElem el)
        { var t = ElemLib.Type(e, el.Type); return el.W > 0 ? el.W : (t != null && t.W > 0 ? t.W
            : el.Kind == "DOOR" ? 900 : el.Kind == "WIN" ? 1200 : el.Kind == "BEAM" ? 220 : 220); }
        // bề sâu tiết diện — cột mặc định vuông
        public static double DOf(PgFree e, PgElem el)
        { var t = ElemLib.Type(e, el.Type);
          // With no depth on the element or its type, a beam gets 300. Every other kind falls back
          // to its resolved width, so a column with W = 400 and no D is built 400 × 400.
          return el.D > 0 ? el.D : (t != null && t.D > 0 ? t.D
            : el.Kind == "BEAM" ? 300 : WOf(e, el)); }   // cột = Rộng; Dầm 220×300
        /// <summary>
        /// Height lookup. The element's height wins, then the type's, and only a positive value
        /// counts.
        /// </summary>
        public static double HOf(PgFree e, PgElem el, double floorH)
        { var t = ElemLib.Type(e, el.Type);
          double h = el.H > 0 ? el.H : (t != null && t.H > 0 ? t.H : 0); if (h > 0) return h;
          // Fixed kind defaults for rails, blocks, doors and windows. These do not depend on floor
          // height.
          switch (el.Kind) { case "RAIL": return 1100; case "BLOCK": return 1000;
            case "DOOR": return 2200; case "WIN": return 1400; }
          // Any other kind rises from its base to the floor height, with a minimum of 100. With
          // floorH 3300 and Z 500 this gives 2800. An unset (NaN) Z counts as 0, and a Z above the
          // floor height still gives 100.
          return Math.Max(100, floorH - (double.IsNaN(el.Z)?0:el.Z)); }
        /// <summary>
        /// Only windows have a sill, so doors and all other kinds return 0 and their cuts start at
        /// the wall base.
        /// </summary>
        public static double SillOf(PgFree e, PgElem el)
        { if (el.Kind != "WIN") return 0; var t = ElemLib.Type(e, el.Type);
          // Zero is a valid explicit sill here, so only a negative value means unset. Such a value
          // falls back to the type's sill, then to 900.
          return el.Sill >= 0 ? el.Sill : (t != null && t.Sill >= 0 ? t.Sill : 900); }
        /// <summary>
        /// NaN marks an unset elevation, and every builder reads it as 0 through this method.
        /// </summary>
        public static double ZOf(PgElem el) { return double.IsNaN(el.Z) ? 0 : el.Z; }
        /// <summary>
        /// Roundness comes only from the library type. An element with no type is never round.
        /// </summary>
        public static bool RoundOf(PgFree e, PgElem el)
        { var t = ElemLib.Type(e, el.Type); return t != null && t.Round; }
        /// <summary>
        /// Material order: the element's Mat, then the type's Mat, then a kind default.
        /// </summary>
        public static string MatOf(PgFree e, PgElem el)
        { if (!string.IsNullOrEmpty(el.Mat)) return el.Mat;
          var t = ElemLib.Type(e, el.Type); if (t != null && !string.IsNullOrEmpty(t.Mat)) return t.Mat;
          // Slabs and beams default to "betong" and rails default to "kinh".
          switch (el.Kind) { case "SLAB": case "BEAM": return "betong"; case "RAIL": return "kinh";
            // A room whose OKind is PN or THO gets "go". Every other room, including one with no
            // OKind, gets "da".
            case "ROOM": return (el.OKind == "PN" || el.OKind == "THO") ? "go" : "da"; }
          return "son"; }
        /// <summary>
        /// Style never comes from the element itself, only from its type. Without a type style, a
        /// rail defaults to "kinh" and every other kind gets an empty string. BuildRail treats only
        /// "xay" specially.
        /// </summary>
        public static string StyleOf(PgFree e, PgElem el)
        { var t = ElemLib.Type(e, el.Type); return (t != null && !string.IsNullOrEmpty(t.Style)) ? t.Style : (el.Kind == "RAIL" ? "kinh" : ""); }
        /// <summary>
        /// Resolves the kind code that an opening passes on to PgOpen.Kind in BuildWall.
        /// </summary>
        public static string OKindOf(PgFree e, PgElem el)
        { if (!string.IsNullOrEmpty(el.OKind)) return el.OKind;
          var t = ElemLib.Type(e, el.Type);
          // With no element or type value, windows become "SO" and every other kind becomes "CUA".
          return (t != null && !string.IsNullOrEmpty(t.OKind)) ? t.OKind : (el.Kind == "WIN" ? "SO" : "CUA"); }
        /// <summary>
        /// Returns null when neither the element nor its type names a model.
        /// </summary>
        public static string ModelOf(PgFree e, PgElem el)
        { if (!string.IsNullOrEmpty(el.Model)) return el.Model;
          var t = ElemLib.Type(e, el.Type); return t == null ? null : t.Model; }
        /// <summary>
        /// Returns 0 when neither the element nor a type gives a positive leaf count.
        /// </summary>
        public static int LeavesOf(PgFree e, PgElem el)
        { if (el.Leaves > 0) return el.Leaves;
          var t = ElemLib.Type(e, el.Type); return t == null ? 0 : t.Leaves; }
        /// <summary>
        /// Display label, tried in order: the element's Name, the type's Name, the component's Name
        /// for COMP, a generated room name, a roof style, a furniture label, and finally the kind's
        /// Vietnamese name.
        /// </summary>
        public static string Title(PgFree e, PgElem el)
        { if (!string.IsNullOrEmpty(el.Name)) return el.Name;
          var t = ElemLib.Type(e, el.Type); if (t != null) return t.Name;
          if (el.Kind == "COMP") { var c = ElemLib.Comp(e, el.Comp); if (c != null) return c.Name; }
          // A room with no OKind is named as "KHACH", which is the same default BuildRooms uses.
          if (el.Kind == "ROOM") return PlanGen.FreeName(string.IsNullOrEmpty(el.OKind) ? "KHACH" : el.OKind);
          // Roof labels clamp Leaves to 1..4 before indexing RoofKinds. Leaves 0 therefore reads
          // "Mái Nhật", and index 0 is never picked by this method.
          if (el.Kind == "ROOF") return RoofKinds[Math.Max(1, Math.Min(4, el.Leaves))];
          if (el.Kind == "FURN") return el.Furn != null ? (string.IsNullOrEmpty(el.Furn.Label)
              ? PlanFurn.TypeLabel(el.Furn.Type) : el.Furn.Label) : "Nội thất";
          return KindName(el.Kind); }
        /// <summary>
        /// Roof style labels indexed by the roof kind number that BuildList clamps into
        /// ElemRoofOut.Kind.
        /// </summary>
        public static readonly string[] RoofKinds = { "Mái bằng", "Mái Nhật", "Mái Thái", "Mái Mansard", "Mái một phía" };
        // nhè chu vi ra ngoài theo đỉnh (miter, hạn chế ở góc nhọn) — diện tích tăng
        public static double RoofOverDef(int kind) { return kind == 1 ? 900 : kind == 3 ? 300 : kind == 4 ? 500 : 600; }
        /// <summary>
        /// Grows a polygon outward by d, and BuildList uses it for the roof eave ring. Each edge is
        /// shifted along its right-hand normal, which points outward for a counterclockwise ring.
        /// Each vertex is then placed where the shifted previous edge meets the shifted current
        /// edge. Example: the CCW square (0,0),(1000,0),(1000,1000),(0,1000) with d = 600 moves its
        /// first corner to (-600,-600).
        /// </summary>
        public static List<double[]> Outset(List<double[]> p, double d)
        {
            int n = p.Count; var o = new List<double[]>();
            // Fewer than three points, or a non-positive distance, returns fresh copies of the
            // input points with no offset.
            if (n < 3 || d <= 0) return p.Select(q => new[] { q[0], q[1] }).ToList();
            // mỗi cạnh đẩy ra theo pháp tuyến phải một đoạn d,
            // rồi đặt đỉnh tại giao hai cạnh lệch.
            Func<int, double[]> seg = i => {
                // Returns the shifted start point of edge i followed by its unit direction. The
                // shift (dy, -dx)/L·d is the right-hand normal.
                var a = p[i]; var b = p[(i + 1) % n];
                double dx = b[0] - a[0], dy = b[1] - a[1], L = Math.Sqrt(dx * dx + dy * dy);
                // A zero-length edge is given a tiny length so the division stays finite.
                if (L < 1e-6) L = 1e-6;
                return new[] { a[0] + dy / L * d, a[1] - dx / L * d, dx / L, dy / L }; };
            for (int i = 0; i < n; i++)
            {
                var s0 = seg((i + n - 1) % n); var s1 = seg(i); var p0 = p[i];
                // The cross product of the two edge directions. It is near zero when the edges are
                // parallel, and then the shifted start of the current edge is used as the vertex.
                double den = s0[2] * s1[3] - s0[3] * s1[2];
                double[] g = Math.Abs(den) < 1e-9 ? new[] { s1[0], s1[1] } : new Func<double[]>(() => {
                    // Solves for the distance t along the shifted previous edge at which it meets
                    // the shifted current edge.
                    double t = ((s1[0] - s0[0]) * s1[3] - (s1[1] - s0[1]) * s1[2]) / den;
                    return new[] { s0[0] + s0[2] * t, s0[1] + s0[3] * t }; }).Invoke();
                double dist = Math.Sqrt((g[0] - p0[0]) * (g[0] - p0[0]) + (g[1] - p0[1]) * (g[1] - p0[1]));
                // At sharp corners the miter point runs far from the vertex. It is pulled back
                // along the same direction to at most 3·d from the original vertex.
                if (dist > 3 * d) g = new[] { p0[0] + (g[0] - p0[0]) * 3 * d / dist, p0[1] + (g[1] - p0[1]) * 3 * d / dist };
                o.Add(g);
            }
            return o;
        }
        /// <summary>
        /// Maps a kind code to its Vietnamese display name.
        /// </summary>
        public static string KindName(string k)
        {
            switch (k)
            {
                case "WALL":  return "Tường";  case "COL":   return "Cột";
                case "BEAM":  return "Dầm";    case "SLAB":  return "Sàn";
                case "RAIL":  return "Lan can"; case "BLOCK": return "Khối";
                case "COMP":  return "Cấu kiện"; case "DOOR":  return "Cửa đi";
                case "WIN":   return "Cửa sổ"; case "ROOM":  return "Phòng";
                case "ROOF":  return "Mái";  case "FURN":  return "Nội thất";
            }
            // Unknown codes are returned unchanged, so the caller always gets a non-null string
            // for a non-null code.
            return k;
        }

        // ---- hình học tường ----
        private static readonly System.Globalization.CultureInfo CI =
            System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Returns the unit direction from a to b, with the length as the third value. Points
        /// closer than 1e-9 give direction (1,0) and length 0, so callers never divide by zero.
        /// </summary>
        private static double[] Dir(double[] a, double[] b)
        {
            double dx = b[0] - a[0], dy = b[1] - a[1];
            double L = Math.Sqrt(dx * dx + dy * dy);
            return L < 1e-9 ? new[] { 1.0, 0, 0 } : new[] { dx / L, dy / L, L };
        }
        // đỉnh tường ở độ lệch a: vát góc theo miter
        private static double[] OffAt(List<double[]> p, bool closed, int i, double a)
        {
            // Computes the offset position of vertex i of a wall polyline at signed distance a
            // along the left-hand normal. Interior corners are mitered.
            int n = p.Count;
            // The ends of an open path have only one neighbouring segment. A closed path wraps its
            // indices, so every vertex has two.
            bool hasP = closed || i > 0, hasN = closed || i < n - 1;
            var d0 = hasP ? Dir(p[(i - 1 + n) % n], p[i]) : null;
            var d1 = hasN ? Dir(p[i], p[(i + 1) % n]) : null;
            // A lone point has no direction, so it is shifted along +y by a.
            if (d0 == null && d1 == null) return new[] { p[i][0], p[i][1] + a };
            // The first vertex of an open path is offset along the left normal (-dy, dx) of its
            // outgoing segment.
            if (d0 == null) return new[] { p[i][0] - a * d1[1], p[i][1] + a * d1[0] };
            // The last vertex of an open path uses the normal of its incoming segment.
            if (d1 == null) return new[] { p[i][0] - a * d0[1], p[i][1] + a * d0[0] };
            // pháp tuyến trái của hai đoạn kề
            double h0x = -d0[1], h0y = d0[0], h1x = -d1[1], h1y = d1[0];
            // The sum of the two left normals points along the corner bisector.
            double mx = h0x + h1x, my = h0y + h1y, m = Math.Sqrt(mx * mx + my * my);
            // When the path doubles back on itself the normals cancel. The vertex is then offset
            // along the incoming segment's normal only.
            if (m < 1e-6) return new[] { p[i][0] + h0x * a, p[i][1] + h0y * a };  // đảo chiều
            mx /= m; my /= m;
            // dot is the cosine of half the turn angle, and the miter length is a/dot. Clamping at
            // 0.25 limits the miter to 4·a. At a 90° corner dot ≈ 0.707, so a = 110 puts the face
            // point about 155.6 from the vertex.
            double dot = mx * h0x + my * h0y; if (dot < 0.25) dot = 0.25;
            double s = a / dot;
            return new[] { p[i][0] + mx * s, p[i][1] + my * s };
        }
        /// <summary>
        /// Builds a WallPath. It holds the cleaned axis points P, the right face R at offset A0 and
        /// the left face L at offset A1, one face point per axis point.
        /// </summary>
        public static WallPath Path(List<double[]> pts, double t, int just, bool closed)
        {
            var w = new WallPath { Closed = closed && pts.Count >= 3 };
            // Consecutive points closer than 0.5 in summed |dx| + |dy| are merged, so duplicated
            // clicks add no zero-length segments.
            foreach (var p in pts) if (w.P.Count == 0 || Math.Abs(w.P[w.P.Count - 1][0] - p[0]) + Math.Abs(w.P[w.P.Count - 1][1] - p[1]) > .5) w.P.Add(new[] { p[0], p[1] });
            // On a closed path, a final point that repeats the first is dropped, because closure
            // is implied by the wrap-around.
            if (w.Closed && w.P.Count > 2 && Math.Abs(w.P[0][0] - w.P[w.P.Count - 1][0]) + Math.Abs(w.P[0][1] - w.P[w.P.Count - 1][1]) < .5)
                w.P.RemoveAt(w.P.Count - 1);
            // After cleanup, a path with fewer than three points cannot stay closed.
            if (w.P.Count < 3) w.Closed = false;
            // Justification sets where the thickness band lies across the axis, measured along the
            // left normal. just > 0 gives -t..0, which lies on the right of the drawn line. just <
            // 0 gives 0..t, on the left. 0 centers the band, so t = 220 gives A0 = -110 and A1 =
            // 110.
            double a0 = just > 0 ? -t : just < 0 ? 0 : -t / 2.0;
            w.A0 = a0; w.A1 = a0 + t;
            for (int i = 0; i < w.P.Count; i++)
            { w.R.Add(OffAt(w.P, w.Closed, i, w.A0)); w.L.Add(OffAt(w.P, w.Closed, i, w.A1)); }
            return w;
        }
        /// <summary>
        /// Sums the lengths of the segments before segment i. The modulo index lets a closed path's
        /// final segment wrap back to P[0].
        /// </summary>
        public static double SegStart(WallPath w, int i)   // u đầu đoạn i, dọc trục
        { double u = 0; for (int k = 0; k < i; k++) u += Dir(w.P[k], w.P[(k + 1) % w.P.Count])[2]; return u; }
        /// <summary>
        /// The total axis length is the start position of the segment index just past the last one.
        /// </summary>
        public static double Length(WallPath w) { return SegStart(w, w.Segs); }
        // tìm đoạn chứa u; local = u trong đoạn. -1 nếu vượt xa cuối
        public static int SegAt(WallPath w, double u, out double local)
        {
            // Walks the segments and accumulates length until it reaches the one containing u.
            // local is then u measured from that segment's start.
            double acc = 0; local = u;
            for (int i = 0; i < w.Segs; i++)
            { var d = Dir(w.P[i], w.P[(i + 1) % w.P.Count]); double End = acc + d[2];
              // The last segment takes any u past the end, with local beyond its length. Negative
              // u lands on segment 0 with negative local, so -1 comes back only when the path has
              // no segments. Example: segment lengths 3000 and 2000 with u = 3500 give segment 1
              // and local 500.
              if (u <= End + 1e-6 || i == w.Segs - 1) { local = u - acc; return i; }
              acc = End; }
            return -1;
        }
        // mặt trong/ngoài tại (đoạn, u)
        private static double[] Face(WallPath w, int i, double u, bool left)
        {
            // Returns a point on the right face (left = false) or the left face at distance u
            // along segment i.
            int j = (i + 1) % w.P.Count; var d = Dir(w.P[i], w.P[j]);
            double a = left ? w.A1 : w.A0;
            // At the segment ends the mitered corner points are returned. This lets bands from
            // adjacent segments meet at the corners without gaps or overlaps.
            if (u <= 1e-6) return (left ? w.L : w.R)[i];
            if (u >= d[2] - 1e-6) return (left ? w.L : w.R)[j];
            // Interior points are offset straight across from the axis by the face's offset along
            // the segment's left normal.
            return new[] { w.P[i][0] + d[0] * u - d[1] * a, w.P[i][1] + d[1] * u + d[0] * a };
        }
        // điểm trên trục và góc trục — dùng cho ngắt cửa
        public static double[] AxisAt(WallPath w, double u, out double ang)
        {
            // Finds the point on the wall's centerline at u, and the segment's angle in radians.
            // BuildWall uses these to place openings. The centerline sits halfway between A0 and
            // A1, so for a justified wall it is not the drawn polyline.
            double local; int i = SegAt(w, u, out local);
            // With no segments the result is the origin with angle 0.
            if (i < 0) { ang = 0; return new double[2]; }
            var d = Dir(w.P[i], w.P[(i + 1) % w.P.Count]); ang = Math.Atan2(d[1], d[0]);
            double a = (w.A0 + w.A1) / 2;
            // local is clamped into the segment, so an opening placed past the end sits at the
            // last axis point.
            local = Math.Max(0, Math.Min(d[2], local));
            return new[] { w.P[i][0] + d[0] * local - d[1] * a, w.P[i][1] + d[1] * local + d[0] * a };
        }
        // chiếu một điểm lên trục tường: trả u và khoảng cách
        public static double Project(WallPath w, double x, double y, out double dist)
        {
            // Projects a point onto the drawn polyline rather than the offset centerline. It
            // returns the axis position u of the nearest foot and puts the distance in dist.
            double best = double.MaxValue, bestU = 0; double acc = 0;
            for (int i = 0; i < w.Segs; i++)
            {
                var a = w.P[i]; var b = w.P[(i + 1) % w.P.Count]; var d = Dir(a, b);
                // The foot of the perpendicular is clamped to the segment, so points beyond an end
                // measure to that end.
                double t = Math.Max(0, Math.Min(d[2], (x - a[0]) * d[0] + (y - a[1]) * d[1]));
                double px = a[0] + d[0] * t, py = a[1] + d[1] * t;
                double dd = Math.Sqrt((x - px) * (x - px) + (y - py) * (y - py));
                // A strict comparison means that on ties the earlier segment keeps the match.
                if (dd < best) { best = dd; bestU = acc + t; }
                acc += d[2];
            }
            dist = best; return bestU;
        }
        /// <summary>
        /// Builds a wall's path from its points, resolved thickness, justification and closed flag.
        /// </summary>
        public static WallPath WallOf(PgFree e, PgElem wl)
        { return Path(wl.Pts, TOf(e, wl), wl.Just, wl.Closed); }

        // vùng kín mà mái trùm: chu vi bao của các tường khép trong tầng
        public static bool HasEnclosure(PgFree e, int k)
        {
            // True when floor k has at least one closed wall with three or more points.
            return e != null && k >= 0 && k < e.Floors.Count && e.Floors[k].Elems != null
                && e.Floors[k].Elems.Any(q => q.Kind == "WALL" && q.Closed && q.Pts.Count >= 3);
        }
        /// <summary>
        /// Returns axis-aligned rectangles [xmin, ymin, xmax, ymax] covering the area enclosed by
        /// each closed wall on the floor. Floors without an enclosure give an empty list.
        /// </summary>
        public static List<double[]> RoofRects(PgFree e, int k)
        {
            var rs = new List<double[]>();
            if (!HasEnclosure(e, k)) return rs;
            foreach (var wl in e.Floors[k].Elems.Where(q => q.Kind == "WALL" && q.Closed && q.Pts.Count >= 3))
            {
                // Rebuilds the wall path to get its two face rings.
                var w = WallOf(e, wl);
                // Each face list holds one point per axis point.
                var outer = w.R.Take(w.P.Count).ToList(); var inner = w.L.Take(w.P.Count).ToList();
                // The face with the larger absolute area is the outside of the wall, whichever way
                // the wall is justified or drawn.
                var r = Math.Abs(Area(outer)) >= Math.Abs(Area(inner)) ? outer : inner;
                if (r.Count < 3) continue;
                // A ring counts as orthogonal only if every edge is vertical or horizontal within
                // 1 unit.
                bool ortho = true;
                for (int i = 0; i < r.Count && ortho; i++)
                {
                    var a = r[i]; var b = r[(i + 1) % r.Count];
                    ortho = Math.Abs(a[0] - b[0]) < 1 || Math.Abs(a[1] - b[1]) < 1;
                }
                // A ring with any slanted edge is covered by its single bounding box.
                if (!ortho)
                { rs.Add(new[] { r.Min(p => p[0]), r.Min(p => p[1]), r.Max(p => p[0]), r.Max(p => p[1]) }); continue; }
                // Orthogonal rings are cut into vertical strips between consecutive distinct x
                // values. The values are rounded to 0.1 so nearly equal corners merge.
                var xs = r.Select(p => Math.Round(p[0], 1)).Distinct().OrderBy(x => x).ToList();
                for (int i = 0; i + 1 < xs.Count; i++)
                {
                    // The strip's mid x is tested so that vertical edges lying on the strip
                    // borders are never counted.
                    double xm = (xs[i] + xs[i + 1]) / 2;
                    var ys = new List<double>();
                    for (int j = 0; j < r.Count; j++)
                    { var a = r[j]; var b = r[(j + 1) % r.Count];
                      // Only horizontal edges strictly straddling the mid x are crossings. Their
                      // average y stands in for their height.
                      if (Math.Abs(a[1] - b[1]) < 1 && (a[0] - xm) * (b[0] - xm) < 0) ys.Add((a[1] + b[1]) / 2); }
                    ys.Sort();
                    // Sorted crossings pair up as inside intervals by the even-odd rule. Example:
                    // an L-shaped ring produces two strips, one full-height and one short.
                    // Intervals of 1 unit or less are dropped.
                    for (int j = 0; j + 1 < ys.Count; j += 2)
                        if (ys[j + 1] - ys[j] > 1) rs.Add(new[] { xs[i], ys[j], xs[i + 1], ys[j + 1] });
                }
            }
            return rs;
        }

        // Dựng một tầng thành khối lắp ghép
        public static ElemOut Build(PgFree e, int k) { return Build(e, k, null); }
        /// <summary>
        /// Builds the geometry for floor k. An invalid floor index or a missing element list
        /// returns an empty ElemOut. The optional built floor adds its existing walls and columns
        /// as room obstacles.
        /// </summary>
        public static ElemOut Build(PgFree e, int k, PgFloor built)
        {
            var o = new ElemOut();
            if (e == null || k < 0 || k >= e.Floors.Count || e.Floors[k].Elems == null) return o;
            // Floor height drives every default height and the beam and roof levels below.
            double fh = PlanGen.FreeFloorH(e, k);
            // Elements are built before rooms. Room detection does not read o; it builds its own
            // RoomGrid from the same element list.
            BuildList(e, e.Floors[k].Elems, fh, o, 0);
            BuildRooms(e, e.Floors[k].Elems, fh, o, built);
            return o;
        }
        /// <summary>
        /// Builds each element of a list into o according to its kind. depth counts how many
        /// component expansions enclose the list. DOOR, WIN, ROOM and FURN have no case here:
        /// openings are built by their host wall and rooms by BuildRooms.
        /// </summary>
        private static void BuildList(PgFree e, List<PgElem> els, double fh, ElemOut o, int depth)
        {
            foreach (var el in els)
            {
                // An exception from one element is swallowed and the loop moves on. Anything that
                // element added to o before failing stays there.
                try
            {
                switch (el.Kind)
                {
                    case "WALL":  BuildWall(e, el, els, fh, o); break;
                    case "COL":   BuildCol(e, el, fh, o); break;
                    case "BEAM":  BuildBeam(e, el, fh, o); break;
                    // A slab's top sits at its Z, and its thickness hangs below. Z 0 with T 100
                    // gives Z0 = -100 and Z1 = 0.
                    case "SLAB":  if (el.Pts.Count >= 3)
                        { double z0 = ZOf(el); o.Solids.Add(new ElemSolid { Id = el.Id,
                            Kind = "SLAB", Mat = MatOf(e, el), Z0 = z0 - TOf(e, el), Z1 = z0,
                            Ring = el.Pts.Select(p => new[] { p[0], p[1] }).ToList() }); } break;
                    // A block rises from its Z by its resolved height.
                    case "BLOCK": if (el.Pts.Count >= 3)
                        { double z0 = ZOf(el); o.Solids.Add(new ElemSolid { Id = el.Id,
                            Kind = "BLOCK", Mat = MatOf(e, el), Z0 = z0, Z1 = z0 + HOf(e, el, fh),
                            Ring = el.Pts.Select(p => new[] { p[0], p[1] }).ToList() }); } break;
                    // Roofs are emitted only at depth 0, so roofs inside a component expansion
                    // produce nothing.
                    case "ROOF":
                        if (el.Pts.Count >= 3 && depth == 0)
                        {
                            // Fresh point arrays are made so the roof output does not share the
                            // element's arrays.
                            var ring = el.Pts.Select(p => new[] { p[0], p[1] }).ToList();
                            // The ring is forced counterclockwise so that Outset's right-hand
                            // shift pushes the eave outward.
                            if (Area(ring) < 0) ring.Reverse();
                            // hướng đổ theo góc Off
                            o.Roofs.Add(new ElemRoofOut { Id = el.Id,
                                Kind = Math.Max(1, Math.Min(4, el.Leaves)), Gable = el.Closed,
                                Pitch = el.W > 0 ? el.W : 0, Over = el.D > 0 ? el.D : -1,
                                FallX = Math.Round(Math.Cos(el.Off * Math.PI / 180), 6),
                                FallY = Math.Round(Math.Sin(el.Off * Math.PI / 180), 6),
                                Z = el.Z > 0 ? el.Z : fh, Poly = ring,
                                Eave = Outset(ring, el.D > 0 ? el.D : RoofOverDef(el.Leaves)) });
                        }
                        break;
                    case "RAIL":  BuildRail(e, el, fh, o); break;
                    case "COMP":  BuildComp(e, el, fh, o, depth); break;
                }
                } catch { }   // một phần tử dở không làm hỏng cả tầng
            }
        }
        /// <summary>
        /// Builds one wall. It emits an opening output for each hosted door or window and cuts
        /// every segment into solid bands around those openings.
        /// </summary>
        static void BuildWall(PgFree e, PgElem wl, List<PgElem> all, double fh, ElemOut o)
        {
            if (wl.Pts.Count < 2) return;
            // A path that collapses to no segments after cleanup produces nothing.
            var w = WallOf(e, wl); if (w.Segs < 1) return;
            double z0 = ZOf(wl), z1 = z0 + HOf(e, wl, fh);
            double t = TOf(e, wl);                           // độ dày tường
            // cửa đục nào nằm trên tường này
            var hosted = all.Where(x => x.IsOpen && x.Host == wl.Id).ToList();
            string mat = MatOf(e, wl);
            var cuts = new List<double[]>();                 // (a, b, sill, head) theo u
            foreach (var q in hosted)
            {
                // An opening's Off is the axis position u of its center. Each cut records [start,
                // end] along the axis together with sill and head heights relative to the wall
                // base. Example: Off 1500, width 900, sill 900, height 1400 give 1050..1950 and
                // 900..2300. A door's sill is 0, so its default head is 2200.
                double Q = WOf(e, q), sill = SillOf(e, q), H = HOf(e, q, fh), u0 = q.Off;
                cuts.Add(new[] { u0 - Q / 2, u0 + Q / 2, sill, sill + H });
                // The opening is placed on the wall's centerline at its center position, with the
                // segment's angle.
                double ang; var ax = AxisAt(w, u0, out ang);
                // Into 0 is stored as 1. WallT carries the wall thickness, and Hit later uses it
                // for the across-wall hit zone.
                string ko = OKindOf(e, q); var op = new PgOpen { Kind = ko, X = ax[0], Y = ax[1], AlongX = true,
                    Width = Q, Height = H, Sill = sill, Leaves = LeavesOf(e, q), Model = ModelOf(e, q),
                    Into = q.Into == 0 ? 1 : q.Into, Hinge = q.Hinge, WallT = t };
                o.Opens.Add(new ElemOpenOut { Id = q.Id, Host = wl.Id, Q = op, Ang = ang });
            }
            // cắt từng đoạn thành dải đặc quanh các ô cửa
            double s = 0;
            for (int i = 0; i < w.Segs; i++)
            {
                // Length of segment i; cuts are handled in segment-local coordinates.
                double L = Dir(w.P[i], w.P[(i + 1) % w.P.Count])[2];
                // A cut applies to this segment only if it overlaps by more than 1 unit. It is
                // clipped to 0..L and sorted by start. An opening spanning a corner is therefore
                // cut from both segments.
                var segCuts = cuts.Where(cv => cv[1] > s + 1 && cv[0] < s + L - 1)
                                  .Select(cv => new[] { Math.Max(0, cv[0] - s), Math.Min(L, cv[1] - s), cv[2], cv[3] })
                                  .OrderBy(cv => cv[0]).ToList();
                // dải đặc: bỏ dải quá mỏng
                Action<double, double, double, double> band = (ua, ub, za, zb) =>
                {
                    // Bands shorter or lower than 1 unit are skipped, which also drops empty spans
                    // between touching cuts.
                    if (ub - ua < 1 || zb - za < 1) return;
                    // The band outline runs along the right face from ua to ub and back along the
                    // left face. This gives a quad whose ends follow the corner miters.
                    var ring = new List<double[]> { Face(w, i, ua, false), Face(w, i, ub, false), Face(w, i, ub, true), Face(w, i, ua, true) };
                    o.Solids.Add(new ElemSolid { Id = wl.Id, Kind = "WALL", Mat = mat, Z0 = za, Z1 = zb, Ring = ring });
                };
                // a marks how far along the segment solid wall has already been emitted.
                double a = 0;
                foreach (var v in segCuts)
                {
                    // Full-height wall from the last emitted point up to the start of this
                    // opening.
                    band(a, v[0], z0, z1);
                    // uc starts the opening span no earlier than a, so overlapping openings do not
                    // emit overlapping sill or head bands.
                    double uc = Math.Max(a, v[0]);
                    // Below the opening, from the wall base up to base + sill. Example: a wall
                    // 0..3000 high with sill 900 and head 2300 gets 0..900 here.
                    band(uc, v[1], z0, Math.Min(z1, z0 + v[2]));     // ngưỡng
                    // Above the opening, from base + head up to the wall top, so 2300..3000 in the
                    // example. When the head reaches the top, the band is too thin and is skipped.
                    band(uc, v[1], Math.Max(z0, z0 + v[3]), z1);     // lanh tô
                    a = Math.Max(a, v[1]);
                }
                // The remaining full-height wall after the last opening fills up to the segment
                // end.
                band(a, L, z0, z1);
                s += L;
            }
        }
        // hình chữ nhật theo tâm và góc (độ)
        private static List<double[]> RectRing(double cx, double cy, double w, double d, double angDeg)
        {
            // Builds the four corners of a w × d rectangle centered at (cx, cy) and rotated
            // counterclockwise by angDeg. The corners are listed counterclockwise for positive
            // sizes.
            double a = angDeg * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
            var r = new List<double[]>();
            foreach (var q in new[] { new[] { -w / 2, -d / 2 }, new[] { w / 2, -d / 2 }, new[] { w / 2, d / 2 }, new[] { -w / 2, d / 2 } })
                r.Add(new[] { cx + q[0] * c - q[1] * s, cy + q[0] * s + q[1] * c });
            return r;
        }
        // đa giác đều n cạnh nội tiếp đường tròn
        public static List<double[]> Circle(double cx, double cy, double r, int n)
        {
            // Builds n points evenly spaced on the circle, starting at angle 0 and running
            // counterclockwise. The resulting polygon's vertices lie on the circle.
            var q = new List<double[]>();
            for (int i = 0; i < n; i++)
            { double ph = 2 * Math.PI * i / n;
              q.Add(new[] { cx + r * Math.Cos(ph), cy + r * Math.Sin(ph) }); }
            return q;
        }

        /// <summary>
        /// A column uses only its first point as its center.
        /// </summary>
        static void BuildCol(PgFree e, PgElem el, double fh, ElemOut o)
        {
            if (el.Pts.Count < 1) return;
            double z0 = ZOf(el), z1 = z0 + HOf(e, el, fh), W = WOf(e, el), D = DOf(e, el);
            // A round column uses W as its diameter in a 24-gon, ignoring D and rotation. A
            // rectangular one is W × D rotated by Ang.
            var ring = RoundOf(e, el) ? Circle(el.Pts[0][0], el.Pts[0][1], W / 2, 24)
                : RectRing(el.Pts[0][0], el.Pts[0][1], W, D, el.Ang);
            o.Solids.Add(new ElemSolid { Id = el.Id, Kind = "COL", Mat = MatOf(e, el),
                Z0 = z0, Z1 = z1, Ring = ring });
        }
        /// <summary>
        /// A beam's top sits at floor height plus its Z, and its depth hangs below, so a floor
        /// height of 3300 with depth 300 spans 3000..3300.
        /// </summary>
        static void BuildBeam(PgFree e, PgElem el, double fh, ElemOut o)
        {
            if (el.Pts.Count < 2) return;
            double W = WOf(e, el), D = DOf(e, el), z = fh + ZOf(el);
            // The plan width is centered on the drawn line, using justification 0.
            var w = Path(el.Pts, W, 0, el.Closed);           // dầm treo dưới cao độ tầng
            // One quad per segment is built from the mitered face points, so consecutive beam
            // pieces meet cleanly at corners.
            for (int i = 0; i < w.Segs; i++)
            {
                int j = (i + 1) % w.P.Count;
                var ring = new List<double[]> { w.R[i], w.R[j], w.L[j], w.L[i] };
                o.Solids.Add(new ElemSolid { Id = el.Id, Kind = "BEAM", Mat = MatOf(e, el), Z0 = z - D, Z1 = z, Ring = ring });
            }
        }
        /// <summary>
        /// A rail styled "xay" becomes solid masonry pieces. Any other style becomes a line rail
        /// for the renderer.
        /// </summary>
        static void BuildRail(PgFree e, PgElem el, double fh, ElemOut o)
        {
            if (el.Pts.Count < 2) return;
            string st = StyleOf(e, el); double z0 = ZOf(el), z1 = z0 + HOf(e, el, fh);
            if (st == "xay")   // lan can xây: dựng khối theo đoạn như tường
            {
                // Masonry thickness is the resolved thickness only when it exceeds 60. The rail
                // default is 60, so a masonry rail with no thickness set is 110 thick.
                var w = Path(el.Pts, TOf(e, el) > 60 ? TOf(e, el) : 110, 0, el.Closed);
                for (int i = 0; i < w.Segs; i++)
                {
                    int j = (i + 1) % w.P.Count;
                    o.Solids.Add(new ElemSolid { Id = el.Id, Kind = "RAIL", Mat = MatOf(e, el), Z0 = z0, Z1 = z1,
                        Ring = new List<double[]> { w.R[i], w.R[j], w.L[j], w.L[i] } });
                }
            }
            else
            {
                // Line rails always report T = 60, whatever the resolved thickness.
                var ro = new ElemRailOut { Id = el.Id, Style = st, Mat = MatOf(e, el),
                    Z0 = z0, Z1 = z1, T = 60 };
                foreach (var p in el.Pts) ro.Pts.Add(new[] { p[0], p[1] });
                // A closed line rail with more than two points repeats its first point, so the
                // last span is drawn.
                if (el.Closed && el.Pts.Count > 2) ro.Pts.Add(new[] { el.Pts[0][0], el.Pts[0][1] });
                o.Rails.Add(ro);
            }
        }
        // thể đặt cấu kiện — khai triển các phần tử con thành hình học thật
        static void BuildComp(PgFree e, PgElem el, double fh, ElemOut o, int depth)
        {
            // A component expands only while depth ≤ 3. Depth starts at 0 on the floor, so at most
            // four nested levels produce geometry. A missing definition or placement point
            // produces nothing.
            var c = ElemLib.Comp(e, el.Comp); if (c == null || el.Pts.Count < 1 || depth > 3) return;
            double cx = el.Pts[0][0], cy = el.Pts[0][1];
            double a = el.Ang * Math.PI / 180, ca = Math.Cos(a), sa = Math.Sin(a);
            // A non-positive scale on any axis means 1.
            double sx = el.SX <= 0 ? 1 : el.SX, sy = el.SY <= 0 ? 1 : el.SY;
            double sz = el.SZ <= 0 ? 1 : el.SZ;
            double z = ZOf(el);   // cao độ đặt
            // A component with a Glb value is also emitted as a placed instance with its final
            // transform, alongside any expanded child geometry.
            if (!string.IsNullOrEmpty(c.Glb)) o.Comps.Add(new ElemCompOut {
                Id = el.Id, C = c, X = cx, Y = cy, Z = z, Ang = el.Ang, SX = sx, SY = sy, SZ = sz });
            // A component with no child elements contributes only that placed instance.
            if (c.Elems == null || c.Elems.Count == 0) return;
            // co giãn theo tỉ lệ rồi xoay quanh điểm đặt
            Func<double[], double[]> rot = p => {
                double x = p[0] * sx, y = p[1] * sy;
                return new[] { cx + x * ca - y * sa, cy + x * sa + y * ca };
            };
            var sub = new List<PgElem>();
            for (int i = 0; i < c.Elems.Count; i++)
            {
                // Each child is copied and its copy is transformed. The definition's points are
                // replaced by new lists rather than edited in place.
                var s0 = c.Elems[i]; var s1 = s0.Clone();
                s1.Pts = s0.Pts.Select(rot).ToList();
                s1.Ang = s0.Ang + el.Ang;
                // cao độ con nhân tỉ lệ đứng rồi cộng cao độ đặt
                s1.Z = ZOf(s0) * sz + z;
                // An explicit height is scaled. A child with no height that is not a component,
                // slab, beam or opening has its default frozen first. That default is computed
                // from the child's own Z before placement, then scaled, so it does not re-fill up
                // to the floor height from its raised base.
                if (s1.H > 0) s1.H *= sz;
                else if (s0.Kind != "COMP" && s0.Kind != "SLAB" && s0.Kind != "BEAM" && !s0.IsOpen)
                    s1.H = HOf(e, s0, fh) * sz;
                // Nested component scales multiply with this instance's scales, axis by axis.
                if (s0.Kind == "COMP") { s1.SX = (s0.SX <= 0 ? 1 : s0.SX) * sx; s1.SY = (s0.SY <= 0 ? 1 : s0.SY) * sy; s1.SZ = (s0.SZ <= 0 ? 1 : s0.SZ) * sz; }
                // An opening's position along its host wall scales with the X scale.
                if (s0.IsOpen) s1.Off = s0.Off * sx;
                // Children get ids -1, -2, … by position, so host links inside the expansion can
                // be rewired without depending on the definition's own ids.
                s1.Id = -(i + 1);
                sub.Add(s1);
            }
            // Each opening's Host is remapped from the definition id of its wall to that wall's
            // new negative id. A host that cannot be found becomes 0.
            for (int i = 0; i < c.Elems.Count; i++)
                if (c.Elems[i].IsOpen)
                { int q = c.Elems.FindIndex(pp => pp.Id == c.Elems[i].Host); sub[i].Host = q >= 0 ? -(q + 1) : 0; }
            var t = new ElemOut();
            // Children are built into a scratch ElemOut one level deeper. Solids, openings, rails
            // and nested placements are then relabeled with the instance Id, so Hit resolves all
            // of them to the component.
            BuildList(e, sub, fh, t, depth + 1);
            foreach (var s in t.Solids) { s.Id = el.Id; o.Solids.Add(s); }
            foreach (var q in t.Opens)
            { q.Id = el.Id; q.Host = el.Id; o.Opens.Add(q); }   // ô đục = cửa/cửa sổ của cấu kiện
            foreach (var q in t.Rails) { q.Id = el.Id; o.Rails.Add(q); }
            foreach (var q in t.Comps) { q.Id = el.Id; o.Comps.Add(q); }
        }
        // điểm trong đa giác (CAD)
        public static bool InPoly(List<double[]> r, double x, double y)
        {
            // Even-odd ray casting toward +x. Edges that do not straddle y are skipped, so
            // horizontal edges never reach the division. Points exactly on an edge may land either
            // way.
            bool in_ = false;
            for (int i = 0, j = r.Count - 1; i < r.Count; j = i++)
                if ((r[i][1] > y) != (r[j][1] > y) && x < (r[j][0] - r[i][0]) * (y - r[i][1]) / (r[j][1] - r[i][1]) + r[i][0]) in_ = !in_;
            return in_;
        }
        /// <summary>
        /// Distance from (x, y) to segment ab. The projection is clamped to the segment. A
        /// degenerate segment measures to a.
        /// </summary>
        public static double SegDist(double[] a, double[] b, double x, double y)
        {
            double dx = b[0] - a[0], dy = b[1] - a[1], L2 = dx * dx + dy * dy;
            double t = L2 < 1e-9 ? 0 : Math.Max(0, Math.Min(1, ((x - a[0]) * dx + (y - a[1]) * dy) / L2));
            double ex = a[0] + dx * t - x, ey = a[1] + dy * t - y;
            return Math.Sqrt(ex * ex + ey * ey);
        }
        // chân nội thất đã xoay (4 góc CAD), cạnh tối thiểu 10
        public static List<double[]> FurnFoot(PgElem el)
        {
            // A furniture footprint is its W × D box, each side at least 10, centered on the first
            // point and rotated by Ang. It returns null when there is no furniture data or no
            // point.
            if (el == null || el.Furn == null || el.Pts.Count < 1) return null;
            double a = el.Ang * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
            double cx = el.Pts[0][0], cy = el.Pts[0][1];
            double hw = Math.Max(10, el.Furn.W) / 2, hd = Math.Max(10, el.Furn.D) / 2;
            var loc = new[] { new[] { -hw, -hd }, new[] { hw, -hd }, new[] { hw, hd }, new[] { -hw, hd } };
            return loc.Select(p => new[] { cx + p[0] * c - p[1] * s, cy + p[0] * s + p[1] * c }).ToList();
        }
        // góc xoay làm tròn, chuẩn hoá về 0..359°
        public static int FurnRot(PgElem el)
        {
            // Rounds the angle and wraps it into 0..359, so -90 gives 270 and 359.6 gives 0.
            return ((int)Math.Round(el.Ang) % 360 + 360) % 360;
        }
        // chân cấu kiện tại chỗ đặt — kích thước mẫu (tối thiểu 100) × tỉ lệ
        public static List<double[]> CompFoot(PgFree e, PgElem el)
        {
            // A component footprint uses the definition's W and D, each at least 100, times the
            // instance scales. It is rotated like RectRing.
            var c = ElemLib.Comp(e, el.Comp);
            if (c == null || el.Pts.Count < 1) return null;
            double w = Math.Max(100, c.W) * (el.SX <= 0 ? 1 : el.SX);
            double d = Math.Max(100, c.D) * (el.SY <= 0 ? 1 : el.SY);
            return RectRing(el.Pts[0][0], el.Pts[0][1], w, d, el.Ang);
        }
        // phòng: mỗi đối tượng ROOM = vùng kín bao bởi vật cản quanh điểm đặt
        static void BuildRooms(PgFree e, List<PgElem> els, double fh, ElemOut o, PgFloor built)
        {
            // Rooms need a pin point; any other points are ignored.
            var rooms = els.Where(q => q.Kind == "ROOM" && q.Pts.Count >= 1).ToList();
            if (rooms.Count == 0) return;
            // One grid is shared by every room on the floor, so obstacles are rasterised only
            // once.
            var gw = new RoomGrid(e, els, fh, built);
            foreach (var r in rooms)
            {
                double px = r.Pts[0][0], py = r.Pts[0][1];
                // Region is null when the pin sits on an obstacle or the fill leaks to the grid
                // border. The room is still output, with no polygon and area 0.
                var poly = gw.Region(px, py);
                o.Rooms.Add(new ElemRoomOut { Id = r.Id,
                    Kind = string.IsNullOrEmpty(r.OKind) ? "KHACH" : r.OKind,
                    Name = Title(e, r), Poly = poly,
                    Area = poly != null ? Math.Abs(Area(poly)) : 0, X = px, Y = py });
                // A room gets a floor-finish solid only when it is flagged Closed and a region was
                // found. The finish runs from 0 down by the room thickness, 120 by default.
                if (poly != null && r.Closed)
                    o.Solids.Add(new ElemSolid { Id = r.Id, Kind = "RFLOOR",
                        Mat = MatOf(e, r), Z0 = -TOf(e, r), Z1 = 0, Ring = poly });
            }
        }
        // chu vi bao ngoài tại một điểm — chỉ tính tường cao và khung tầng
        public static List<double[]> OutlineAt(PgFree e, int k, double x, double y, PgFloor built)
        {
            // Returns the outer outline of whatever encloses the point, counting only tall walls
            // and the floor's built frame.
            if (e == null || k < 0 || k >= e.Floors.Count) return null;
            // The walls-only grid skips walls lower than 1500, low built walls and every rail, so
            // parapets and balustrades do not close an outline.
            var w = new RoomGrid(e, e.Floors[k].Elems ?? new List<PgElem>(), PlanGen.FreeFloorH(e, k), built, true);
            return w.Outline(x, y);
        }
        /// <summary>
        /// Overload without a built floor, so only the element list supplies obstacles.
        /// </summary>
        public static List<double[]> RoomAt(PgFree e, int k, double x, double y) { return RoomAt(e, k, x, y, null); }
        public static List<double[]> RoomAt(PgFree e, int k, double x, double y, PgFloor built)
        {
            // An invalid floor index returns null.
            if (e == null || k < 0 || k >= e.Floors.Count) return null;
            // The grid is rebuilt on every call, so a pick sees the current element list.
            var gw = new RoomGrid(e, e.Floors[k].Elems ?? new List<PgElem>(), PlanGen.FreeFloorH(e, k), built);
            return gw.Region(x, y);
        }

        // phần tử gần nhất tại điểm — ưu tiên cửa trên tường, rồi khối theo loại,
        // rồi mái và phòng
        public static PgElem Hit(PgFree e, int k, ElemOut g, double x, double y, double tol)
        {
            // Picks the element at (x, y) from output g already built for floor k. tol is the pick
            // tolerance in plan units. The first category with any match decides the result.
            if (e == null || k < 0 || k >= e.Floors.Count) return null;
            var els = e.Floors[k].Elems; if (els == null || els.Count == 0) return null;
            // Ids are looked up on this floor's list, so component-relabeled geometry resolves to
            // the component instance.
            Func<int, PgElem> byId = id => els.FirstOrDefault(q => q.Id == id);
            // Tests openings in the opening's own frame: ux runs along the wall and uy across it.
            // The strict pass stays inside the opening width, and the loose pass widens it by tol.
            // Across the wall the allowance is half the wall thickness plus tol plus 60. The first
            // opening that matches in list order wins, not the nearest.
            Func<bool, PgElem> winHit = (loose) => {
                foreach (var o in g.Opens)
                {
                    double cc = Math.Cos(o.Ang), ss = Math.Sin(o.Ang);
                    double dx = x - o.Q.X, dy = y - o.Q.Y;
                    double ux = dx * cc + dy * ss, uy = -dx * ss + dy * cc;
                    if (Math.Abs(ux) <= o.Q.Width / 2 + (loose ? tol : 0) && Math.Abs(uy) <= o.Q.WallT / 2 + tol + 60)
                    { var pe = byId(o.Id); if (pe != null) return pe; }
                }
                return null; };
            // Openings are tested first so a click on a window beats the wall bands around it.
            var hw = winHit(false); if (hw != null) return hw;   // cửa/cửa sổ trên mặt tường
            // theo thứ tự loại; trong mỗi loại vùng nhỏ thắng vùng lớn chồng lên
            string[] kinds = new[] {
                "COL", "COMP", "FURN", "WALL", "BEAM", "BLOCK", "RAIL", "SLAB"};
            // Kinds are tried in a fixed order. Within a kind, the smallest containing area wins,
            // so a small solid inside a larger one of the same kind is still pickable.
            foreach (var kind in kinds)
            {
                PgElem bestEl = null; double bestArea = double.MaxValue;
                // The COMP pass also gathers every solid whose id belongs to a component, since
                // expanded child solids keep their own kind.
                foreach (var s in g.Solids.Where(q => q.Kind == kind
                       || (kind == "COMP" && byId(q.Id) != null && byId(q.Id).Kind == "COMP")))
                {
                    // khối thuộc cấu kiện chỉ tính ở lượt COMP
                    var src = byId(s.Id); if (src == null) continue;
                    // The matching other passes skip component-owned solids, so their wall or slab
                    // pieces never resolve ahead of the component.
                    if (kind != "COMP" && src.Kind == "COMP") continue;
                    bool inS = InPoly(s.Ring, x, y);
                    // A point just outside a solid still counts when it lies within tol of any
                    // edge.
                    if (!inS) { for (int i = 0; i < s.Ring.Count && !inS; i++)
                        if (SegDist(s.Ring[i], s.Ring[(i + 1) % s.Ring.Count], x, y) <= tol) inS = true; }
                    if (!inS) continue;
                    double ar = Math.Abs(Area(s.Ring));
                    // Area is compared with sign removed, so ring direction does not matter.
                    if (ar < bestArea) { bestArea = ar; bestEl = src; }
                }
                // lan can (tuyến theo nét: chỉ tính cạnh)
                if (kind == "RAIL")
                    foreach (var rail in g.Rails)
                        for (int i = 0; i + 1 < rail.Pts.Count; i++)
                            if (SegDist(rail.Pts[i], rail.Pts[i + 1], x, y) <= tol + 40)
                            { var pe = byId(rail.Id); if (pe != null && pe.Kind == "RAIL") return pe; }
                // nội thất: theo hình chiếu đã xoay (4 góc CAD)
                if (kind == "FURN")
                {
                    // BuildList emits no furniture geometry, so furniture is tested against
                    // footprints computed from the elements.
                    foreach (var fe in els.Where(q => q.Kind == "FURN"))
                    {
                        var fr = FurnFoot(fe); if (fr == null) continue;
                        if (InPoly(fr, x, y)) { double ar = Math.Abs(Area(fr));
                            if (ar < bestArea) { bestArea = ar; bestEl = fe; } }
                    }
                }
                // Components are also hit by their placement footprint, so a component with only a
                // placed model and no child solids can still be picked.
                if (kind == "COMP")   // cấu kiện theo chân đặt
                {
                    foreach (var ce in els.Where(q => q.Kind == "COMP"))
                    {
                        var cr = CompFoot(e, ce);
                        if (cr != null && InPoly(cr, x, y))
                        { double ar = Math.Abs(Area(cr));
                          if (ar < bestArea) { bestArea = ar; bestEl = ce; } }
                    }
                }
                // Any match in this kind ends the search before lower-priority kinds are tried.
                if (bestEl != null) return bestEl;
            }
            // After all solids, openings are retried with the wider tolerance along the wall.
            var no = winHit(true); if (no != null) return no;    // cửa — dung sai rộng hơn
            // mái: chỉ phần đua ngoài chu vi hữu ích hoặc sát mép đua
            foreach (var r in g.Roofs)
            {
                // A roof is hit only in its overhang band, between the eave ring and the roof
                // polygon, or within tol of the eave edge. Clicks inside the polygon fall through
                // to rooms.
                bool inEave = InPoly(r.Eave, x, y) && !InPoly(r.Poly, x, y);
                for (int i = 0; i < r.Eave.Count && !inEave; i++)
                    if (SegDist(r.Eave[i], r.Eave[(i + 1) % r.Eave.Count], x, y) <= tol) inEave = true;
                if (!inEave) continue;
                var src = byId(r.Id);
                if (src != null) return src;
            }
            // phòng: trong chu vi, hoặc gần điểm đặt nếu chưa có chu vi
            foreach (var r in g.Rooms)
            {
                // A room with a polygon is hit inside it. A room without one is hit when the
                // summed |dx| + |dy| to its pin is under 600.
                bool inR = r.Poly != null ? InPoly(r.Poly, x, y)
                    : Math.Abs(r.X - x) + Math.Abs(r.Y - y) < 600;
                if (!inR) continue;
                var src = byId(r.Id);
                if (src != null) return src;
            }
            // Nothing matched in any category.
            return null;
        }
        // diện tích có hướng (shoelace)
        public static double Area(List<double[]> r)
        {
            // Shoelace formula. The result is positive for counterclockwise rings with y up, so
            // the square 0..1000 gives 1,000,000. Callers use the sign to fix ring direction.
            double a = 0;
            for (int i = 0; i < r.Count; i++)
            { var p = r[i]; var q = r[(i + 1) % r.Count]; a += p[0] * q[1] - q[0] * p[1]; }
            return a / 2;
        }

        // bắt dính: mốc = mọi đỉnh + TÂM đoạn + đỉnh các khối; cạnh = cạnh khối
        public static List<double[]> SnapPoints(PgFree e, int k, ElemOut g)
        {
            // Builds snap candidates as [x, y, tag]. The tag is 2 for column and component
            // placement points, 1 for segment midpoints, and 0 for all other element points and
            // solid corners.
            var pts = new List<double[]>();
            if (e == null || k < 0 || k >= e.Floors.Count) return pts;
            foreach (var el in e.Floors[k].Elems ?? new List<PgElem>())
            {
                // Openings and rooms contribute no snap points.
                if (el.IsOpen || el.Kind == "ROOM") continue;
                for (int i = 0; i < el.Pts.Count; i++)
                {
                    pts.Add(new[] { el.Pts[i][0], el.Pts[i][1], el.Kind == "COL" || el.Kind == "COMP" ? 2.0 : 0.0 });
                    // Midpoints are added only between consecutive points, so a closed element
                    // gets no midpoint on its closing segment.
                    if (i + 1 < el.Pts.Count)
                        pts.Add(new[] { (el.Pts[i][0] + el.Pts[i + 1][0]) / 2, (el.Pts[i][1] + el.Pts[i + 1][1]) / 2, 1.0 });
                }
            }
            // Corners of built wall, column, slab and block solids are added too. Expanded
            // component solids keep these kinds and are included.
            foreach (var s in g.Solids.Where(q => q.Kind == "WALL" || q.Kind == "COL" || q.Kind == "SLAB" || q.Kind == "BLOCK"))
                foreach (var p in s.Ring) pts.Add(new[] { p[0], p[1], 0.0 });
            return pts;
        }
        /// <summary>
        /// Returns every solid edge as [x1, y1, x2, y2]. Beams and room floor finishes are left
        /// out.
        /// </summary>
        public static List<double[]> SnapEdges(ElemOut g)
        {
            var es = new List<double[]>();
            foreach (var s in g.Solids.Where(q => q.Kind != "BEAM" && q.Kind != "RFLOOR"))
                for (int i = 0; i < s.Ring.Count; i++)
                { var a = s.Ring[i]; var b = s.Ring[(i + 1) % s.Ring.Count]; es.Add(new[] { a[0], a[1], b[0], b[1] }); }
            return es;
        }

        // ----------------- Phát hiện vùng phòng -----------------
        // Lưới ô 25 cm đánh dấu mọi vật cản; loang từ điểm ghim để lấy chu vi phòng.
        class RoomGrid
        {
            /// <summary>
            /// Cell size of the obstacle grid, in plan units.
            /// </summary>
            const double C = 25;
            /// <summary>
            /// Obstacle polygons in plan coordinates. They are kept after rasterising because Snap
            /// aligns traced room outlines to their edges and corners.
            /// </summary>
            readonly List<List<double[]>> obs = new List<List<double[]>>();
            /// <summary>
            /// World position of the grid's corner cell. Cell (i, j) covers x0 + i·C .. x0 +
            /// (i+1)·C, and likewise for y.
            /// </summary>
            readonly double x0, y0;
            readonly int nx, ny;
            /// <summary>
            /// Row-major occupancy, indexed j·nx + i. A cell is true when its center lies inside an
            /// obstacle.
            /// </summary>
            readonly bool[] solid;
            /// <summary>
            /// The default constructor keeps walls of every height and includes rails.
            /// </summary>
            public RoomGrid(PgFree e, List<PgElem> els, double fh, PgFloor built) : this(e, els, fh, built, false) { }
            public RoomGrid(PgFree e, List<PgElem> els, double fh, PgFloor built, bool wallsOnly)
            {
                // bộ khung đã dựng của tầng (tường, cột) cũng là vật cản
                if (built != null)
                {
                    // The built floor's walls are taken as axis-aligned rectangles from their
                    // stored bounds. Low walls are dropped in walls-only mode.
                    foreach (var w in built.Walls.Where(q => !wallsOnly || !q.Low))
                        obs.Add(new List<double[]> { new[] { w.X0, w.Y0 }, new[] { w.X1, w.Y0 },
                            new[] { w.X1, w.Y1 }, new[] { w.X0, w.Y1 } });
                    // Built columns are round 24-gons sized from their box width, or rectangles
                    // from their bounds.
                    foreach (var c in built.Cols)
                        obs.Add(c.Round
                            ? Circle((c.X0 + c.X1) / 2, (c.Y0 + c.Y1) / 2, (c.X1 - c.X0) / 2, 24)
                            : new List<double[]> { new[] { c.X0, c.Y0 }, new[] { c.X1, c.Y0 },
                                new[] { c.X1, c.Y1 }, new[] { c.X0, c.Y1 } });
                }
                // A scratch ElemOut used only to collect column and rail geometry through the
                // normal builders.
                var f = new ElemOut();
                foreach (var el in els)
                    if (el.Kind == "WALL" && el.Pts.Count >= 2)
                    { if (wallsOnly && ElemGeo.HOf(e, el, fh) < 1500) continue;   // bỏ tường thấp dưới 1,5 m
                        var w = WallOf(e, el);
                        for (int i = 0; i < w.Segs; i++)
                        { int j = (i + 1) % w.P.Count;
                            // Each wall segment becomes one quad from its mitered face points,
                            // matching the bands BuildWall emits.
                            obs.Add(new List<double[]> { w.R[i], w.R[j], w.L[j], w.L[i] }); } }
                    else if (el.Kind == "COL") BuildCol(e, el, fh, f);
                    else if (el.Kind == "RAIL" && !wallsOnly) BuildRail(e, el, fh, f);
                // Column solids and masonry rail solids become obstacles as they are.
                foreach (var s in f.Solids) if (s.Ring.Count >= 3) obs.Add(s.Ring);
                // Line rails are widened into rectangles of half-width max(30, T/2). With T = 60
                // each rail is a 60-wide strip, more than two cells across.
                foreach (var rl in f.Rails)
                    for (int i = 0; i + 1 < rl.Pts.Count; i++)
                    {
                        var a = rl.Pts[i]; var b = rl.Pts[i + 1];
                        double dx = b[0] - a[0], dy = b[1] - a[1], L = Math.Sqrt(dx * dx + dy * dy);
                        // Spans shorter than 1 unit are skipped, so the normal below never divides
                        // by zero.
                        if (L < 1) continue;
                        double half = Math.Max(30, rl.T / 2), qx = -dy / L * half, qy = dx / L * half;
                        obs.Add(new List<double[]> { new[] { a[0] - qx, a[1] - qy }, new[] { b[0] - qx, b[1] - qy },
                            new[] { b[0] + qx, b[1] + qy }, new[] { a[0] + qx, a[1] + qy } });
                    }
                // With no obstacles the grid stays empty. nx remains 0, and Region and Outline
                // return null.
                if (obs.Count == 0) { solid = new bool[0]; return; }
                // The grid extends three cells beyond the obstacles' bounding box on every side.
                // Its outer cells are therefore always free and join up around the whole plan.
                x0 = obs.SelectMany(q => q).Min(q => q[0]) - C * 3;
                y0 = obs.SelectMany(q => q).Min(q => q[1]) - C * 3;
                // Cell counts cover the bounding box plus the margin on both sides. A 50,000 ×
                // 60,000 extent gives 2006 × 2406 cells.
                nx = (int)Math.Ceiling((obs.SelectMany(q => q).Max(q => q[0]) - x0 + C * 3) / C);
                ny = (int)Math.Ceiling((obs.SelectMany(q => q).Max(q => q[1]) - y0 + C * 3) / C);
                // Grids over 12 million cells are refused, and room queries then return null. The
                // product is taken as long so it cannot overflow.
                if ((long)nx * ny > 12000000) { nx = ny = 0; solid = new bool[0]; return; }   // an toàn bộ nhớ
                solid = new bool[nx * ny];
                // chỉ tô trong khung bao của từng vật, không quét cả lưới với mọi vật
                foreach (var poly in obs)
                {
                    // Only cells inside each obstacle's bounding box are tested, clamped to the
                    // grid.
                    int ox = Math.Max(0, (int)Math.Floor((poly.Min(q => q[0]) - x0) / C));
                    int ox2 = Math.Min(nx - 1, (int)Math.Floor((poly.Max(q => q[0]) - x0) / C));
                    int oy = Math.Max(0, (int)Math.Floor((poly.Min(q => q[1]) - y0) / C));
                    int oy2 = Math.Min(ny - 1, (int)Math.Floor((poly.Max(q => q[1]) - y0) / C));
                    for (int ry = oy; ry <= oy2; ry++)
                        for (int rx = ox; rx <= ox2; rx++)
                        {
                            // Cells already marked by an earlier obstacle are not tested again.
                            if (solid[ry * nx + rx]) continue;
                            // A cell is blocked only if its center lies inside the polygon. An
                            // obstacle that covers no cell center leaves no mark.
                            if (InPoly(poly, x0 + (rx + 0.5) * C, y0 + (ry + 0.5) * C))
                                solid[ry * nx + rx] = true;
                        }
                }
            }
            /// <summary>
            /// Flood-fills the free cells connected to the pin and traces them into a room polygon.
            /// It returns null for an open region.
            /// </summary>
            public List<double[]> Region(double x, double y)
            {
                if (nx == 0) return null;
                int cx = (int)Math.Floor((x - x0) / C), cy = (int)Math.Floor((y - y0) / C);
                // The pin must fall in an interior cell that is not blocked. Border cells are
                // rejected, so neighbour indices below stay in range.
                if (cx <= 0 || cy <= 0 || cx >= nx - 1 || cy >= ny - 1 || solid[cy * nx + cx]) return null;
                // loang từ ô chứa điểm ghim
                var fill = new bool[nx * ny]; var q0 = new Queue<int>();
                fill[cy * nx + cx] = true; q0.Enqueue(cy * nx + cx);
                while (q0.Count > 0)
                {
                    int v = q0.Dequeue(); int rx = v % nx, ry = v / nx;
                    // Reaching any border cell means the region connects to the outside, so no
                    // room is formed. Returning before the neighbours are computed also keeps v ±
                    // 1 and v ± nx inside the array.
                    if (rx == 0 || ry == 0 || rx == nx - 1 || ry == ny - 1) return null;   // lọt ra biên → vùng hở
                    int[] edg = { v - 1, v + 1, v - nx, v + nx };
                    // Only the four edge neighbours are followed, so two free cells touching at a
                    // corner do not connect.
                    foreach (var nb in edg)
                        if (!fill[nb] && !solid[nb]) { fill[nb] = true; q0.Enqueue(nb); }
                }
                return Trace(fill);
            }
            /// <summary>
            /// Returns the outline of everything that cannot reach the grid border from outside,
            /// obstacles included. Unlike Region, the result wraps the outer faces of the walls.
            /// </summary>
            public List<double[]> Outline(double x, double y)
            {
                // chu vi bao ngoài: mọi ô không nối được ra biên lưới
                if (nx == 0) return null;
                int cx = (int)Math.Floor((x - x0) / C), cy = (int)Math.Floor((y - y0) / C);
                if (cx <= 0 || cy <= 0 || cx >= nx - 1 || cy >= ny - 1) return null;
                // đổ "biển" từ biên lưới, vật cản làm rào
                var sea = new bool[nx * ny]; var qs = new Queue<int>();
                // Every border cell seeds the outside region, even a blocked one. The margin keeps
                // border cells free in practice.
                for (int i = 0; i < nx; i++) { sea[i] = true; qs.Enqueue(i); sea[(ny - 1) * nx + i] = true; qs.Enqueue((ny - 1) * nx + i); }
                // The left and right columns are seeded here without their corners, which the row
                // loop already covered.
                for (int j = 1; j < ny - 1; j++) { sea[j * nx] = true; qs.Enqueue(j * nx); sea[j * nx + nx - 1] = true; qs.Enqueue(j * nx + nx - 1); }
                // The outside fill has to finish completely before the pin is tested. Only then
                // does a pin cell that is not reached prove it is enclosed.
                while (qs.Count > 0)   // không ngắt sớm: cần biển TRỌN VẸN để kiểm chứng bao kín
                {
                    int v = qs.Dequeue(); int rx = v % nx, ry = v / nx;
                    if (rx > 0 && !solid[v - 1] && !sea[v - 1]) { sea[v - 1] = true; qs.Enqueue(v - 1); }
                    if (rx < nx - 1 && !solid[v + 1] && !sea[v + 1]) { sea[v + 1] = true; qs.Enqueue(v + 1); }
                    if (ry > 0 && !solid[v - nx] && !sea[v - nx]) { sea[v - nx] = true; qs.Enqueue(v - nx); }
                    if (ry < ny - 1 && !solid[v + nx] && !sea[v + nx]) { sea[v + nx] = true; qs.Enqueue(v + nx); }
                }
                // A pin reached by the outside region is not enclosed.
                if (sea[cy * nx + cx]) return null;   // điểm ghim ở ngoài — vùng hở
                // From the pin, every cell not in the outside region is filled, walls included.
                // Filled cells never lie on the border, which is all outside, so neighbour indices
                // stay in range.
                var fill = new bool[nx * ny]; var q0 = new Queue<int>();
                fill[cy * nx + cx] = true; q0.Enqueue(cy * nx + cx);
                while (q0.Count > 0)
                {
                    int v = q0.Dequeue();
                    int[] edg = { v - 1, v + 1, v - nx, v + nx };
                    foreach (var nb in edg)
                        if (!sea[nb] && !fill[nb]) { fill[nb] = true; q0.Enqueue(nb); }
                }
                return Trace(fill);
            }
            /// <summary>
            /// Turns a filled cell set into a polygon by tracing its boundary on the (nx+1) ×
            /// (ny+1) lattice of cell corners.
            /// </summary>
            List<double[]> Trace(bool[] fill)
            {
                var next = new Dictionary<long, List<long>>();
                // Packs a corner (i, j) into one id, row-major on the corner lattice.
                Func<int, int, long> V = (i, j) => (long)j * (nx + 1) + i;
                Action<long, long> add = (a, b) =>
                { List<long> s; if (!next.TryGetValue(a, out s)) next[a] = s = new List<long>(); s.Add(b); };
                // Each exposed side of a filled cell adds one directed edge. The sides run
                // counterclockwise around the cell with y up, so the outer boundary forms a
                // positive-area loop and any holes form negative-area loops.
                for (int j = 0; j < ny; j++)
                    for (int i = 0; i < nx; i++)
                        if (fill[j * nx + i])
                        {
                            if (j == 0 || !fill[(j - 1) * nx + i]) add(V(i, j), V(i + 1, j));
                            if (i == nx - 1 || !fill[j * nx + i + 1]) add(V(i + 1, j), V(i + 1, j + 1));
                            if (j == ny - 1 || !fill[(j + 1) * nx + i]) add(V(i + 1, j + 1), V(i, j + 1));
                            if (i == 0 || !fill[j * nx + i - 1]) add(V(i, j + 1), V(i, j));
                        }
                // chọn vòng DIỆN TÍCH LỚN nhất
                List<double[]> best = null; double bestA = 0;
                // Loops are walked until every edge is used. Where two cells touch only at a
                // corner, a vertex has two outgoing edges and the one added last is taken.
                while (next.Count > 0)
                {
                    long k0 = next.Keys.First(); long vmp = k0; var ring = new List<double[]>();
                    // The walk is capped so a broken edge set cannot loop forever.
                    for (int guard = 0; guard < 4000000; guard++)
                    {
                        // A corner id is converted back to world coordinates.
                        ring.Add(new[] { x0 + vmp % (nx + 1) * C, y0 + vmp / (nx + 1) * C });
                        List<long> s; if (!next.TryGetValue(vmp, out s)) break;
                        long to = s[s.Count - 1]; s.RemoveAt(s.Count - 1);
                        if (s.Count == 0) next.Remove(vmp);
                        vmp = to; if (vmp == k0) break;
                    }
                    // Only the loop with the largest positive area is kept. Holes are negative, so
                    // they are never chosen.
                    double a = Area(ring); if (a > bestA) { bestA = a; best = ring; }
                }
                // A polygon needs at least four corners; a single cell already gives four.
                if (best == null || best.Count < 4) return null;
                // The staircase outline is cleaned in stages. Straight-run vertices are removed,
                // the shape is simplified with a 15-unit tolerance, corners are snapped onto
                // nearby obstacle geometry, and straight runs are removed again.
                var reg = Snap(Simplify(Collinear(best), 15));
                reg = Collinear(reg);
                if (reg.Count < 3) return null;
                // The result is returned counterclockwise.
                if (Area(reg) < 0) reg.Reverse();
                return reg;
            }
            /// <summary>
            /// Removes duplicate vertices and vertices lying straight between their neighbours.
            /// </summary>
            static List<double[]> Collinear(List<double[]> r)
            {
                var o = new List<double[]>();
                for (int i = 0; i < r.Count; i++)
                {   // bỏ đỉnh trùng và đỉnh thẳng hàng cùng chiều
                    var p = r[(i - 1 + r.Count) % r.Count]; var c = r[i]; var n = r[(i + 1) % r.Count];
                    // A vertex within 0.5, in summed |dx| + |dy|, of the previous one is dropped.
                    if (Math.Abs(c[0] - p[0]) + Math.Abs(c[1] - p[1]) < 0.5) continue;
                    double cross = (c[0] - p[0]) * (n[1] - c[1]) - (c[1] - p[1]) * (n[0] - c[0]);
                    double la = Math.Sqrt((c[0] - p[0]) * (c[0] - p[0]) + (c[1] - p[1]) * (c[1] - p[1]));
                    double lb = Math.Sqrt((n[0] - c[0]) * (n[0] - c[0]) + (n[1] - c[1]) * (n[1] - c[1]));
                    // A vertex is dropped when the turn at it has sine under 0.001 and both edges
                    // point the same way. A sharp reversal is straight too, but it is kept because
                    // its dot product is negative.
                    if (la > 0 && lb > 0 && Math.Abs(cross) / (la * lb) < 0.001 && (c[0] - p[0]) * (n[0] - c[0]) + (c[1] - p[1]) * (n[1] - c[1]) > 0) continue;
                    o.Add(c);
                }
                return o;
            }
            /// <summary>
            /// Simplifies a closed ring with Douglas–Peucker. Rings with fewer than five points are
            /// returned as they are.
            /// </summary>
            static List<double[]> Simplify(List<double[]> r, double tol)
            {
                if (r.Count < 5) return r;
                // vòng khép: tách tại đỉnh xa nhất rồi đơn giản từng nửa
                int far = 0; double farD = -1;
                // The ring is split at the vertex farthest from the first one, by summed |dx| +
                // |dy|. Each half is then an open chain whose ends stay fixed.
                for (int i = 1; i < r.Count; i++)
                { double d = Math.Abs(r[i][0] - r[0][0]) + Math.Abs(r[i][1] - r[0][1]); if (d > farD) { farD = d; far = i; } }
                // The first half runs from vertex 0 to the far vertex.
                var a = DP(r.GetRange(0, far + 1), tol);
                // The second half runs from the far vertex back to vertex 0.
                var b = DP(r.GetRange(far, r.Count - far).Concat(new[] { r[0] }).ToList(), tol);
                var o = new List<double[]>(a);
                // The far vertex appears at the end of the first half and the start of the second,
                // so one copy is removed.
                o.RemoveAt(o.Count - 1);
                o.AddRange(b);
                // The repeated vertex 0 at the end of the second half is removed, which leaves the
                // ring open-ended again.
                o.RemoveAt(o.Count - 1);
                return o;
            }
            /// <summary>
            /// Recursive Douglas–Peucker on an open chain. Both endpoints are always kept.
            /// </summary>
            static List<double[]> DP(List<double[]> pts, double tol)
            {
                if (pts.Count < 3) return new List<double[]>(pts);
                int idx = -1; double mx = 0; var a = pts[0]; var b = pts[pts.Count - 1];
                for (int i = 1; i < pts.Count - 1; i++)
                {
                    // Distance is measured to the chord segment from a to b, with the projection
                    // clamped, rather than to the infinite line.
                    double d = SegDist(a, b, pts[i][0], pts[i][1]);
                    if (d > mx) { mx = d; idx = i; }
                }
                // When no interior point lies farther than tol from the chord, only the endpoints
                // are kept.
                if (mx <= tol) return new List<double[]> { a, b };
                // Otherwise the chain is split at the farthest point and both halves are
                // simplified.
                var l = DP(pts.GetRange(0, idx + 1), tol);
                var rr = DP(pts.GetRange(idx, pts.Count - idx), tol);
                // The split point ends the left half and starts the right half, so one copy is
                // dropped before joining.
                l.RemoveAt(l.Count - 1);
                l.AddRange(rr);
                return l;
            }
            // bắt vào góc/đỉnh/cạnh vật cản gần nhất — giữ nguyên điểm nếu không có gì gần
            List<double[]> Snap(List<double[]> r)
            {
                // Snap radius of 2.2 cells, which is 55 units.
                double SNAP = C * 2.2;   // ≈ 2,2 ô lưới
                var o = new List<double[]>();
                foreach (var p in r)
                {
                    // Collects every obstacle edge that passes within the snap radius of this
                    // vertex.
                    var cand = new List<double[]>();
                    foreach (var poly in obs)
                        for (int i = 0; i < poly.Count; i++)
                        {
                            var a = poly[i]; var b = poly[(i + 1) % poly.Count];
                            // Each candidate edge is stored as [x1, y1, x2, y2].
                            if (SegDist(a, b, p[0], p[1]) < SNAP) cand.Add(new[] { a[0], a[1], b[0], b[1] });
                        }
                    // giao hai cạnh gần nhau: bắt GÓC thay vì chạm đường tường
                    double[] best = null; double bestD = SNAP * 1.5;
                    // First choice is a corner: the crossing of two candidate edges' infinite
                    // lines that lies within 1.5 × the snap radius of the vertex, nearest first.
                    for (int i = 0; i < cand.Count; i++)
                        for (int j = i + 1; j < cand.Count; j++)
                        {
                            var u = cand[i]; var v = cand[j];
                            double ux = u[2] - u[0], uy = u[3] - u[1], vx = v[2] - v[0], vy = v[3] - v[1];
                            double lu = Math.Sqrt(ux * ux + uy * uy), lv = Math.Sqrt(vx * vx + vy * vy);
                            // Candidate edges shorter than 1 unit are skipped, so the angle test
                            // never divides by zero.
                            if (lu < 1 || lv < 1) continue;
                            double den = ux * vy - uy * vx;
                            // Edge pairs whose crossing angle has sine below 0.2, about 11.5°, are
                            // skipped, because their crossing point is unstable.
                            if (Math.Abs(den) / (lu * lv) < 0.2) continue;   // gần song song — bỏ
                            double t = ((v[0] - u[0]) * vy - (v[1] - u[1]) * vx) / den;
                            double cx = u[0] + t * ux, cy = u[1] + t * uy;
                            double d = Math.Sqrt((cx - p[0]) * (cx - p[0]) + (cy - p[1]) * (cy - p[1]));
                            if (d < bestD) { bestD = d; best = new[] { cx, cy }; }
                        }
                    // Second choice is the nearest obstacle vertex within the snap radius.
                    if (best == null)   // không có góc đủ gần → bắt đỉnh vật cản gần nhất
                    {
                        bestD = SNAP;
                        foreach (var poly in obs)
                            foreach (var vv in poly)
                            { var dd = Math.Sqrt((vv[0] - p[0]) * (vv[0] - p[0]) + (vv[1] - p[1]) * (vv[1] - p[1])); if (dd < bestD) { bestD = dd; best = vv; } }
                    }
                    // Third choice is the nearest perpendicular foot on a candidate edge.
                    if (best == null)   // không có đỉnh gần → chiếu vuông góc xuống cạnh
                    {
                        bestD = SNAP;
                        foreach (var s in cand)
                        {
                            double dx = s[2] - s[0], dy = s[3] - s[1], L2 = dx * dx + dy * dy;
                            // Candidate edges shorter than 1 unit are skipped here too, so the
                            // projection never divides by a near-zero length.
                            if (L2 < 1) continue;
                            double t = Math.Max(0, Math.Min(1, ((p[0] - s[0]) * dx + (p[1] - s[1]) * dy) / L2));
                            double cx = s[0] + dx * t, cy = s[1] + dy * t;
                            double d = Math.Sqrt((cx - p[0]) * (cx - p[0]) + (cy - p[1]) * (cy - p[1]));
                            if (d < bestD) { bestD = d; best = new[] { cx, cy }; }
                        }
                    }
                    // The snapped point is added as a new array. When nothing was near, the vertex
                    // is kept as it was.
                    o.Add(best != null ? new[] { best[0], best[1] } : p);
                }
                return o;
            }
        }
    }
}
