using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    /// <summary>
    /// Polygon geometry of the MEP module. A room outline is a closed list of corners (the closing
    /// corner is not repeated); edge i runs from pts[i] to pts[(i + 1) % n]. Either winding works.
    /// </summary>
    public static class DnGeo
    {
        /// <summary>Signed area by the shoelace formula: positive for a counter-clockwise outline.</summary>
        public static double Area(List<DnPt> pts)
        {
            double a = 0;
            for (int i = 0, n = pts.Count; i < n; i++) a += DnPt.Cross(pts[i], pts[(i + 1) % n]);
            return a / 2;
        }

        /// <summary>Area centroid; a degenerate outline falls back to the vertex average.</summary>
        public static DnPt Centroid(List<DnPt> pts)
        {
            if (pts.Count == 0) return default(DnPt);
            // Relative to the first corner, so large drawing coordinates keep their precision.
            DnPt o = pts[0];
            double a = 0, cx = 0, cy = 0;
            for (int i = 0, n = pts.Count; i < n; i++)
            {
                DnPt p = pts[i] - o, q = pts[(i + 1) % n] - o;
                double c = DnPt.Cross(p, q);
                a += c; cx += (p.X + q.X) * c; cy += (p.Y + q.Y) * c;
            }
            if (Math.Abs(a) < 1e-9) return new DnPt(pts.Average(p => p.X), pts.Average(p => p.Y));
            return o + new DnPt(cx / (3 * a), cy / (3 * a));
        }

        /// <summary>Length of an open polyline (pipes, wires).</summary>
        public static double PolyLen(List<DnPt> pts)
        {
            double s = 0;
            for (int i = 1; i < pts.Count; i++) s += pts[i].Dist(pts[i - 1]);
            return s;
        }

        public static double EdgeLen(List<DnPt> pts, int i)
        {
            int n = pts.Count;
            return n < 2 ? 0 : pts[i].Dist(pts[(i + 1) % n]);
        }

        /// <summary>Unit direction of edge i.</summary>
        public static DnPt EdgeDir(List<DnPt> pts, int i)
        {
            int n = pts.Count;
            return n < 2 ? new DnPt(1, 0) : (pts[(i + 1) % n] - pts[i]).Unit;
        }

        /// <summary>Unit normal of edge i pointing into the polygon, whatever its winding.</summary>
        public static DnPt Inward(List<DnPt> pts, int i)
        {
            DnPt l = EdgeDir(pts, i).Perp;                 // left of the edge
            return Area(pts) >= 0 ? l : -l;
        }

        /// <summary>Nearest point on segment a-b; t is its position as a fraction 0..1 from a.</summary>
        public static DnPt SegNear(DnPt a, DnPt b, DnPt p, out double t)
        {
            DnPt d = b - a;
            double l2 = DnPt.Dot(d, d);
            t = l2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, DnPt.Dot(p - a, d) / l2));
            return a + d * t;
        }

        /// <summary>
        /// Nearest point on the outline: returns its distance, the point, the edge index (−1 for
        /// fewer than two corners) and t = distance along that edge from its first corner.
        /// </summary>
        public static double Near(List<DnPt> pts, DnPt p, out DnPt at, out int edge, out double t)
        {
            at = p; edge = -1; t = 0;
            int n = pts.Count;
            if (n < 2) return double.MaxValue;
            double best = double.MaxValue;
            for (int i = 0; i < n; i++)
            {
                DnPt a = pts[i], b = pts[(i + 1) % n];
                double f;
                DnPt c = SegNear(a, b, p, out f);
                double d = c.Dist(p);
                if (d < best) { best = d; at = c; edge = i; t = f * a.Dist(b); }
            }
            return best;
        }

        /// <summary>Distance from p to the outline.</summary>
        public static double DistB(List<DnPt> pts, DnPt p)
        {
            DnPt at; int e; double t;
            return Near(pts, p, out at, out e, out t);
        }

        /// <summary>
        /// Midpoint of the arc from a to b with an AutoCAD bulge (tan of a quarter of the included
        /// angle, positive = counter-clockwise): the chord middle moved by the sagitta to the
        /// right of a→b for a positive bulge.
        /// </summary>
        public static DnPt ArcMid(DnPt a, DnPt b, double bulge)
        {
            DnPt m = (a + b) * 0.5, d = b - a;
            if (Math.Abs(bulge) < 1e-12 || d.Len < 1e-12) return m;
            return m - d.Unit.Perp * (bulge * d.Len / 2);
        }

        /// <summary>Overlap area of two boxes given as x0, y0, x1, y1 (0 when apart).</summary>
        public static double BoxOverlap(double ax0, double ay0, double ax1, double ay1, double bx0, double by0, double bx1, double by1)
        {
            double w = Math.Min(ax1, bx1) - Math.Max(ax0, bx0), h = Math.Min(ay1, by1) - Math.Max(ay0, by0);
            return w > 0 && h > 0 ? w * h : 0;
        }
    }
}
