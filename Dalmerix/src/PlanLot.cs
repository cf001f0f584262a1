/*
 * Pure 2D geometry for lots, where a point is a two-element array {x, y} and a polygon is a list
 * of such points, mostly in counter-clockwise order. Ccw cleans raw point lists by removing
 * near-duplicate points, fixing orientation and dropping collinear vertices, and it is the last
 * step of Clip and Inset, so their results come back cleaned too. Clip, Inset and Inside treat the
 * left side of each edge as inside, which matches the interior only for a convex counter-clockwise
 * polygon; Convex tests for that. IsRect, InnerEdges and Band work against a w by d form whose
 * corner sits at the origin.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;

namespace TorvoLia
{
  // Hình học thuần của ô đất + giải thuật Nhát Cắt Đa Giác (SH clip) + quét tiếp giáp tự động
  public static class PlanLot
  {
    /// <summary>
    /// Shoelace sum, positive for counter-clockwise order with y up: the square
    /// (0,0),(1,0),(1,1),(0,1) gives 2 / 2 = 1.
    /// </summary>
    public static double SArea(IList<double[]> p)
    {
      double s = 0;
      for (int i = 0; i < p.Count; i++)
      {
        var a = p[i]; var b = p[(i + 1) % p.Count];
        s += a[0] * b[1] - b[0] * a[1];
      }
      return s / 2.0;
    }

    public static double Area(IList<double[]> p) => Math.Abs(SArea(p));

    public static List<double[]> Ccw(IEnumerable<double[]> pts)
    {
      var r = new List<double[]>();
      foreach (var p in pts)
      {
        // A point within Manhattan distance 1.0 of the last kept point is dropped, so
        // (0,0),(0.4,0.5) keeps only (0,0).
        if (r.Count == 0 || Math.Abs(p[0] - r[r.Count - 1][0]) + Math.Abs(p[1] - r[r.Count - 1][1]) > 1.0)
          r.Add(new[] { p[0], p[1] });
      }
      if (r.Count > 2 && Math.Abs(r[0][0] - r[r.Count - 1][0]) + Math.Abs(r[0][1] - r[r.Count - 1][1]) <= 1.0)
        r.RemoveAt(r.Count - 1);
      // Reversing makes the signed area positive, so later left-side tests mean inside.
      if (r.Count >= 3 && SArea(r) < 0) r.Reverse();
      for (int i = 0; i < r.Count && r.Count > 3; )
      {
        var prev = r[(i + r.Count - 1) % r.Count];
        var cur = r[i];
        var nxt = r[(i + 1) % r.Count];
        double cross = (cur[0] - prev[0]) * (nxt[1] - cur[1]) - (cur[1] - prev[1]) * (nxt[0] - cur[0]);
        double baseL = Math.Sqrt((nxt[0] - prev[0]) * (nxt[0] - prev[0]) + (nxt[1] - prev[1]) * (nxt[1] - prev[1]));
        // cross divided by baseL is cur's distance from the prev–nxt line, so a vertex nearer than
        // about 0.5 is removed; i stays put so the new neighbour is tested next, and removal stops
        // at three points.
        if (Math.Abs(cross) <= 0.5 * Math.Max(baseL, 1.0)) r.RemoveAt(i);
        else i++;
      }
      return r;
    }

    // Lô lồi — điều kiện an toàn của Nhát Cắt Đa Giác
    public static bool Convex(IList<double[]> p)
    {
      if (p == null || p.Count < 3) return false;
      for (int i = 0; i < p.Count; i++)
      {
        var a = p[i]; var b = p[(i + 1) % p.Count]; var c = p[(i + 2) % p.Count];
        // The turn at b fails only when the cross product is below -1, so slight dents and
        // collinear runs still pass; the input must already be counter-clockwise.
        if ((b[0] - a[0]) * (c[1] - b[1]) - (b[1] - a[1]) * (c[0] - b[0]) < -1.0) return false;
      }
      return true;
    }

    public static bool IsRect(IList<double[]> p, double w, double d, double tol)
    {
      if (p.Count != 4) return false;
      var corners = new[] { new[] { 0.0, 0.0 }, new[] { w, 0.0 }, new[] { w, d }, new[] { 0.0, d } };
      // Vertex order is ignored; each corner of the w by d rectangle at the origin needs some
      // vertex within tol on both axes.
      return corners.All(c => p.Any(q => Math.Abs(q[0] - c[0]) <= tol && Math.Abs(q[1] - c[1]) <= tol));
    }

    // Sutherland-Hodgman
    public static List<double[]> Clip(IList<double[]> subj, IList<double[]> clip)
    {
      var o = subj.Select(q => new[] { q[0], q[1] }).ToList();
      for (int i = 0; i < clip.Count && o.Count > 0; i++)
      {
        var a = clip[i]; var b = clip[(i + 1) % clip.Count];
        // Positive when q is left of a→b, that is inside a counter-clockwise clip edge; the -1e-6
        // slack keeps points lying on the edge.
        Func<double[], double> ins = q => (b[0] - a[0]) * (q[1] - a[1]) - (b[1] - a[1]) * (q[0] - a[0]);
        var src = o; o = new List<double[]>();
        for (int j = 0; j < src.Count; j++)
        {
          var s = src[(j + src.Count - 1) % src.Count];
          var e = src[j];
          double ss = ins(s), se = ins(e);
          if (se >= -1e-6)
          {
            // Entering the half-plane adds the crossing point before e; leaving adds only the
            // crossing point.
            if (ss < -1e-6) o.Add(Cut(s, e, ss, se));
            o.Add(e);
          }
          else if (ss >= -1e-6) o.Add(Cut(s, e, ss, se));
        }
      }
      return Ccw(o);
    }

    static double[] Cut(double[] s, double[] e, double ss, double se)
    {
      // Fraction where the inside value reaches zero: ss = -2, se = 6 gives t = 0.25.
      double t = ss / (ss - se);
      return new[] { s[0] + (e[0] - s[0]) * t, s[1] + (e[1] - s[1]) * t };
    }

    // Co đỉnh vào trong một khoảng t
    public static List<double[]> Inset(IList<double[]> p, double t)
    {
      int n = p.Count;
      var lines = new List<double[]>();
      Func<int, double[]> line = i =>
      {
        var a = p[i]; var b = p[(i + 1) % n];
        double dx = b[0] - a[0], dy = b[1] - a[1], l = Math.Sqrt(dx * dx + dy * dy);
        // Left unit normal, which points inward for a counter-clockwise polygon, so a positive t
        // shrinks it.
        double nx = -dy / l, ny = dx / l;
        return new[] { a[0] + nx * t, a[1] + ny * t, dx / l, dy / l };
      };
      for (int i = 0; i < n; i++)
      {
        var l1 = line((i + n - 1) % n);
        var l2 = line(i);
        double det = l1[2] * l2[3] - l1[3] * l2[2];
        // Parallel neighbouring edges have no single intersection, so the offset start of the
        // current edge is used.
        if (Math.Abs(det) < 1e-9) { lines.Add(new[] { l2[0], l2[1] }); continue; }
        // Solves l1 start + u·dir1 = l2 start + v·dir2 using 2D cross products.
        double u = ((l2[0] - l1[0]) * l2[3] - (l2[1] - l1[1]) * l2[2]) / det;
        lines.Add(new[] { l1[0] + l1[2] * u, l1[1] + l1[3] * u });
      }
      return Ccw(lines);
    }

    public static bool Inside(IList<double[]> p, double x, double y, double tol = 0)
    {
      for (int i = 0; i < p.Count; i++)
      {
        var a = p[i]; var b = p[(i + 1) % p.Count];
        double dx = b[0] - a[0], dy = b[1] - a[1], l = Math.Sqrt(dx * dx + dy * dy);
        // Signed distance of the point from the edge line; tol lets points up to tol outside still
        // pass.
        if ((dx * (y - a[1]) - dy * (x - a[0])) / Math.Max(l, 1e-9) < -tol) return false;
      }
      return true;
    }

    // ★ QUÉT TIẾP GIÁP TỰ ĐỘNG: cạnh nào KHÔNG nằm ngay mép ngoài của form = cạnh tiếp giáp
    public static List<double[][]> InnerEdges(IList<double[]> p, double w, double d)
    {
      var r = new List<double[][]>();
      // An edge is on the form's outer boundary when both ends lie within 1.0 of the same side: x
      // = 0, x = w, y = 0 or y = d.
      Func<double[], double[], bool> sameSide = (a, b) =>
        (Math.Abs(a[0]) <= 1.0 && Math.Abs(b[0]) <= 1.0) ||
        (Math.Abs(a[0] - w) <= 1.0 && Math.Abs(b[0] - w) <= 1.0) ||
        (Math.Abs(a[1]) <= 1.0 && Math.Abs(b[1]) <= 1.0) ||
        (Math.Abs(a[1] - d) <= 1.0 && Math.Abs(b[1] - d) <= 1.0);
      for (int i = 0; i < p.Count; i++)
      {
        var a = p[i]; var b = p[(i + 1) % p.Count];
        // Returned pairs reuse the input vertex arrays.
        if (!sameSide(a, b)) r.Add(new[] { a, b });
      }
      return r;
    }

    public static List<double[]> Band(double[] a, double[] b, double t)
    {
      double dx = b[0] - a[0], dy = b[1] - a[1], l = Math.Sqrt(dx * dx + dy * dy);
      // Offset by t along the left normal, so the strip lies left of a→b and runs
      // counter-clockwise for positive t.
      double ox = -dy / l * t, oy = dx / l * t;
      return new List<double[]> { new[] { a[0], a[1] }, new[] { b[0], b[1] }, new[] { b[0] + ox, b[1] + oy }, new[] { a[0] + ox, a[1] + oy } };
    }

    public static List<double[]> Rect(double x0, double y0, double x1, double y1)
    {
      // Counter-clockwise when x0 < x1 and y0 < y1.
      return new List<double[]> { new[] { x0, y0 }, new[] { x1, y0 }, new[] { x1, y1 }, new[] { x0, y1 } };
    }

    public static double[] Centroid(IList<double[]> p)
    {
      double A = SArea(p);
      // A near-zero area would divide by almost zero, so the vertex average is returned instead.
      if (Math.Abs(A) < 1e-6)
        return new[] { p.Average(q => q[0]), p.Average(q => q[1]) };
      double cx = 0, cy = 0;
      for (int i = 0; i < p.Count; i++)
      {
        var a = p[i]; var b = p[(i + 1) % p.Count];
        double cr = a[0] * b[1] - b[0] * a[1];
        cx += (a[0] + b[0]) * cr;
        cy += (a[1] + b[1]) * cr;
      }
      // The sign of A cancels the sign of the sums, so either orientation gives the same point.
      return new[] { cx / (6 * A), cy / (6 * A) };
    }
  }
}
