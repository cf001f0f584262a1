/*
 * Serializes one floor's building elements into parenthesized, space-separated text records.
 * Walls, Opens, Rooms and Cols append to a caller's StringBuilder, while Extra builds and returns
 * its own string. Source elements come from floor k of a PgFree, and derived geometry comes from
 * ElemGeo and a precomputed ElemOut. Point formatting is left to the caller's P (one point) and PS
 * (point list) delegates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace TorvoLia {
    internal static class MbtdElems {
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        /// <summary>
        /// Rounds to one decimal in invariant culture, and "0.#" drops a trailing zero: 12.0 gives
        /// "12", 12.34 gives "12.3".
        /// </summary>
        static string N(double v) { return Math.Round(v, 1).ToString("0.#", CI); }
        /// <summary>
        /// Null becomes an empty quoted string. Backslashes are escaped before quotes so the
        /// backslashes added for quotes are not doubled.
        /// </summary>
        static string Q(string s) { return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
        public static void Walls(StringBuilder sb, PgFree e, int k, ElemOut eo, Func<System.Collections.Generic.IList<double[]>, string> PS, double fh) {
            foreach (PgElem el in e.Floors[k].Elems.Where(q => q.Kind == "WALL" && q.Pts.Count >= 2)) {
                WallPath wp = ElemGeo.WallOf(e, el);
                double t = ElemGeo.TOf(e, el), h = ElemGeo.HOf(e, el, fh);
                // w is 1 only for heights strictly between 0 and 1500; n carries the wall's Closed
                // flag.
                int w = h > 0 && h < 1500 ? 1 : 0; int n = el.Closed ? 1 : 0;
                for (int j = 0; j < wp.Segs; j++) {
                    // Wraps to index 0 after the last point, so on a closed path the final segment
                    // joins back to the start.
                    int j2 = (j + 1) % wp.P.Count;
                    // Right-side points j and j2, then left-side points in reverse, form a quad
                    // around one segment.
                    var ring = new System.Collections.Generic.List<double[]> { wp.R[j], wp.R[j2], wp.L[j2], wp.L[j] };
                    // Quads with absolute area under 100 are dropped.
                    if (Math.Abs(ElemGeo.Area(ring)) < 100) continue;
                    sb.Append("((" + PS(ring) + ") " + N(t) + " " + w + " " + n + ")");
                }
            }
            // Rail solids with at least three points are written with a fixed thickness of 110 and
            // flags 1 0.
            foreach (ElemSolid rs in eo.Solids.Where(q => q.Kind == "RAIL" && q.Ring.Count >= 3))
                sb.Append("((" + PS(rs.Ring) + ") 110 1 0)");
            foreach (ElemRailOut rl in eo.Rails) {
                // Thickness is at least 60; hw is half of it.
                double rt = Math.Max(60, rl.T), hw = rt / 2.0;
                for (int i = 0; i + 1 < rl.Pts.Count; i++) {
                    double[] a = rl.Pts[i], b = rl.Pts[i + 1];
                    double dx = b[0] - a[0], dy = b[1] - a[1];
                    double len = Math.Sqrt(dx * dx + dy * dy);
                    // Segments shorter than 10 are skipped, which also keeps len away from zero in
                    // the division below.
                    if (len < 10) continue;
                    // Unit normal scaled by hw. For a=(0,0), b=(100,0) and rt=60, ox=0 and oy=30,
                    // so the band spans y=-30 to y=30.
                    double ox = -dy / len * hw, oy = dx / len * hw;
                    var ring = new System.Collections.Generic.List<double[]> {
                        new[] { a[0] - ox, a[1] - oy }, new[] { b[0] - ox, b[1] - oy },
                        new[] { b[0] + ox, b[1] + oy }, new[] { a[0] + ox, a[1] + oy } };
                    sb.Append("((" + PS(ring) + ") " + N(rt) + " 1 0)");
                }
            }
        }
        public static void Opens(StringBuilder sb, ElemOut eo, Func<double, double, string> P) {
            foreach (ElemOpenOut oo in eo.Opens) {
                PgOpen o = oo.Q;
                string kind, part;
                string blk2 = PlanGen.OpenBlock(o, out kind, out part);
                // Openings for which OpenBlock returns null are not written.
                if (blk2 == null) continue;
                // Only windows keep their sill; other openings use 0.
                double top = o.Height, sill = PlanGen.IsWindow(o.Kind) ? o.Sill : 0;
                double tx = Math.Cos(oo.Ang), ty = Math.Sin(oo.Ang);
                int into = o.Into >= 0 ? 1 : -1;
                double hs = o.Hinge == 0 ? -1 : o.Hinge;
                // Offset half a wall thickness along the wall normal, on the side picked by the
                // sign of Into.
                double rx = o.X - ty * into * o.WallT / 2.0, ry = o.Y + tx * into * o.WallT / 2.0;
                // Hinge 0 counts as -1. With Hinge 1, Width 900 and Ang 0, the hinge point is
                // X+450.
                double hx = o.X + tx * hs * o.Width / 2.0, hy = o.Y + ty * hs * o.Width / 2.0;
                sb.Append("(" + Q(o.Kind) + " " + Q(kind) + " " + Q(blk2) + " " + N(o.Width) + " " + N(top) + " " + N(sill)
                    + " (" + P(o.X, o.Y) + ") (" + P(rx, ry) + ") (" + P(hx, hy) + ") " + N(o.WallT) + " " + Q(part) + ")");
            }
        }
        public static void Rooms(StringBuilder sb, ElemOut eo, Func<double, double, string> P) {
            foreach (ElemRoomOut rm in eo.Rooms.Where(q => q.Poly != null && q.Poly.Count >= 3)) {
                // fl becomes the last field: 1 for these kinds, else 0.
                bool fl = rm.Kind == "BAL" || rm.Kind == "STHUONG" || rm.Kind == "PHOI" || rm.Kind == "SAN" || rm.Kind == "SANSAU" || rm.Kind == "HIEN";
                // Area is divided by 1,000,000 and multiplied by 100, so 12,000,000 is written as
                // 1200.
                sb.Append("(" + Q(rm.Kind) + " " + Q(rm.Name) + " " + N(rm.Area / 1000000.0 * 100.0) + " ("
                    + string.Join(" ", rm.Poly.Select(q => P(q[0], q[1])).ToArray()) + ") (" + P(rm.X, rm.Y) + ") \"\" 0 "
                    + (fl ? "1" : "0") + ")");
            }
        }
        public static void Cols(StringBuilder sb, PgFree e, int k, ElemOut eo, Func<System.Collections.Generic.IList<double[]>, string> PS) {
            // Solids count as columns when their Id matches a COL element on this floor.
            var cols = new HashSet<int>(e.Floors[k].Elems.Where(q => q.Kind == "COL").Select(q => q.Id));
            foreach (ElemSolid s in eo.Solids.Where(q => cols.Contains(q.Id) && q.Ring.Count >= 3))
                sb.Append("(" + PS(s.Ring) + ")");
        }
        public static string Extra(PgFree e, int k, ElemOut eo, Func<System.Collections.Generic.IList<double[]>, string> PS, Func<double, double, string> P) {
            var o = new StringBuilder();
            // When Ids repeat, the first element wins.
            var byId = e.Floors[k].Elems.GroupBy(q => q.Id).ToDictionary(g => g.Key, g => g.First());
            foreach (ElemSolid s in eo.Solids) {
                PgElem el;
                if (!byId.TryGetValue(s.Id, out el) || s.Ring.Count < 3) continue;
                // SLAB and BLOCK map to KT-NHIN and BEAM to KT-KHUAT; solids of other kinds are
                // skipped.
                string layer = el.Kind == "SLAB" || el.Kind == "BLOCK" ? "KT-NHIN" : el.Kind == "BEAM" ? "KT-KHUAT" : null;
                if (layer == null) continue;
                o.Append("(" + Q(el.Kind) + " " + Q(layer) + " (" + PS(s.Ring) + ") 1 " + Q(el.Name ?? "") + ")");
            }
            foreach (PgElem el in e.Floors[k].Elems.Where(q => q.Kind == "COMP")) {
                var fp = ElemGeo.CompFoot(e, el);
                if (fp == null || fp.Count < 3) continue;
                PgComp ct = ElemLib.Comp(e, el.Comp);
                // The label is the element name, else the component's name, else empty.
                o.Append("(\"COMP\" \"KT-NHIN\" (" + PS(fp) + ") 1 " + Q(!string.IsNullOrEmpty(el.Name) ? el.Name : (ct != null ? ct.Name : "")) + ")");
            }
            return o.ToString();
        }
    }
}
