// Part of the plain stand-in for AutoCAD's API: shared entity math (bulge arcs, boxes, polygon clipping via Clipper2).
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.Geometry;
using Clipper2Lib;

namespace Autodesk.AutoCAD.DatabaseServices
{
    static class EntGeo
    {
        internal const int Precision = 6;          // decimals kept by the clipper
        internal const double ArcStep = Math.PI / 90;  // 2° chords when an arc becomes a polygon

        internal static string N(double v) { return Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture); }
        internal static string P(Point3d p) { return "(" + N(p.X) + "," + N(p.Y) + (Math.Abs(p.Z) > 1e-9 ? "," + N(p.Z) : "") + ")"; }
        internal static string P(Point2d p) { return "(" + N(p.X) + "," + N(p.Y) + ")"; }
        internal static string Deg(double rad) { return N(rad * 180 / Math.PI); }

        /// <summary>Copies the display properties (layer, linetype, colour...) as Entity.SetPropertiesFrom does.</summary>
        internal static void Props(Entity from, Entity to)
        {
            to.layerId = from.layerId; to.layerName = from.layerName; to.linetypeId = from.linetypeId; to.linetypeName = from.linetypeName;
            to.color = from.color; to.lineWeight = from.lineWeight; to.linetypeScale = from.linetypeScale;
            to.transparency = from.transparency; to.visible = from.visible;
        }
        internal static InvalidOperationException Invalid(string what) { return new InvalidOperationException("eInvalidExtents: " + what); }

        // ---- bulge arcs (chord p→q, bulge = tan(sweep/4), positive = counter-clockwise) ----
        internal static double SegLength(Point2d p, Point2d q, double b)
        {
            double c = p.GetDistanceTo(q);
            if (Math.Abs(b) < 1e-12 || c == 0) return c;
            double th = 4 * Math.Atan(Math.Abs(b));
            return c / (2 * Math.Sin(th / 2)) * th;
        }
        internal static Point2d ArcCenter(Point2d p, Point2d q, double b)
        {
            double s = p.GetDistanceTo(q) / 2; var u = (q - p).GetNormal(); var left = new Vector2d(-u.Y, u.X);
            var mid = new Point2d((p.X + q.X) / 2, (p.Y + q.Y) / 2);
            return mid + left * (s * (1 - b * b) / (2 * b));
        }
        internal static double ArcRadius(Point2d p, Point2d q, double b)
        { return p.GetDistanceTo(q) / 2 * (1 + b * b) / (2 * Math.Abs(b)); }
        /// <summary>Point at fraction f (0..1) along the segment; the angle runs linearly along an arc.</summary>
        internal static Point2d SegPoint(Point2d p, Point2d q, double b, double f)
        {
            if (Math.Abs(b) < 1e-12) return p + (q - p) * f;
            var c = ArcCenter(p, q, b); double r = ArcRadius(p, q, b);
            double a = Math.Atan2(p.Y - c.Y, p.X - c.X) + 4 * Math.Atan(b) * f;
            return new Point2d(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a));
        }
        /// <summary>Signed area between the chord and the arc (positive for a counter-clockwise bulge).</summary>
        internal static double SegArea(Point2d p, Point2d q, double b)
        {
            if (Math.Abs(b) < 1e-12) return 0;
            double th = 4 * Math.Atan(b), r = ArcRadius(p, q, b);
            return Math.Sign(th) * r * r / 2 * (Math.Abs(th) - Math.Sin(Math.Abs(th)));
        }
        /// <summary>Signed area of a closed loop of bulged vertices (counter-clockwise positive); a repeated closing vertex is ignored.</summary>
        internal static double LoopArea(IList<Point2d> pts, IList<double> bulges)
        {
            int n = pts.Count; if (n > 1 && pts[0].GetDistanceTo(pts[n - 1]) < 1e-9) n--;
            double a = 0;
            for (int i = 0; i < n; i++)
            {
                Point2d p = pts[i], q = pts[(i + 1) % n];
                a += (p.X * q.Y - q.X * p.Y) / 2 + SegArea(p, q, bulges != null && i < bulges.Count ? bulges[i] : 0);
            }
            return a;
        }
        /// <summary>Adds the segment's box (end points and the arc's axis extremes) to e.</summary>
        internal static void AddSeg(ref Extents3d e, Point2d p, Point2d q, double b, double z)
        {
            e.AddPoint(new Point3d(p.X, p.Y, z)); e.AddPoint(new Point3d(q.X, q.Y, z));
            if (Math.Abs(b) < 1e-12) return;
            var c = ArcCenter(p, q, b); double r = ArcRadius(p, q, b);
            double a0 = Math.Atan2(p.Y - c.Y, p.X - c.X), sw = 4 * Math.Atan(b);
            if (sw < 0) { a0 += sw; sw = -sw; }
            AddArc(ref e, new Point3d(c.X, c.Y, z), r, a0, a0 + sw);
        }
        /// <summary>Adds the box of the counter-clockwise arc a0..a1 (a1 > a0).</summary>
        internal static void AddArc(ref Extents3d e, Point3d c, double r, double a0, double a1)
        {
            e.AddPoint(new Point3d(c.X + r * Math.Cos(a0), c.Y + r * Math.Sin(a0), c.Z));
            e.AddPoint(new Point3d(c.X + r * Math.Cos(a1), c.Y + r * Math.Sin(a1), c.Z));
            for (int k = (int)Math.Ceiling(a0 / (Math.PI / 2)); k * Math.PI / 2 <= a1; k++)
                e.AddPoint(new Point3d(c.X + r * Math.Cos(k * Math.PI / 2), c.Y + r * Math.Sin(k * Math.PI / 2), c.Z));
        }
        /// <summary>Closed loop of bulged vertices as a polygon (arcs as chords); the repeated closing vertex is dropped.</summary>
        internal static List<Point2d> Polygon(IList<Point2d> pts, IList<double> bulges, bool closed)
        {
            var o = new List<Point2d>(); int n = pts.Count;
            if (n > 1 && pts[0].GetDistanceTo(pts[n - 1]) < 1e-9) { n--; closed = true; }
            for (int i = 0; i < n; i++)
            {
                o.Add(pts[i]);
                double b = bulges != null && i < bulges.Count ? bulges[i] : 0;
                if (Math.Abs(b) < 1e-12 || (!closed && i == n - 1)) continue;
                var q = pts[(i + 1) % n];
                int k = Math.Max(2, (int)Math.Ceiling(4 * Math.Atan(Math.Abs(b)) / ArcStep));
                for (int j = 1; j < k; j++) o.Add(SegPoint(pts[i], q, b, (double)j / k));
            }
            return o;
        }
        internal static List<Point2d> CirclePolygon(Point2d c, double r)
        {
            var o = new List<Point2d>(); int k = (int)Math.Ceiling(2 * Math.PI / ArcStep);
            for (int j = 0; j < k; j++) o.Add(new Point2d(c.X + r * Math.Cos(2 * Math.PI * j / k), c.Y + r * Math.Sin(2 * Math.PI * j / k)));
            return o;
        }
        /// <summary>The transform as 2-D data: rotation of the X axis, uniform scale and whether it mirrors.</summary>
        internal static void Decompose(Matrix3d m, out double angle, out double scale, out bool mirror)
        {
            var x = Vector3d.XAxis.TransformBy(m);
            angle = Math.Atan2(x.Y, x.X); scale = x.Length; mirror = m.Flips();
        }

        // ---- polygon sets through Clipper2 ----
        internal static PathsD ToPaths(IEnumerable<List<Point2d>> loops)
        {
            var ps = new PathsD();
            foreach (var l in loops) { var p = new PathD(l.Count); foreach (var q in l) p.Add(new PointD(q.X, q.Y)); ps.Add(p); }
            return ps;
        }
        internal static List<List<Point2d>> FromPaths(PathsD ps)
        {
            var o = new List<List<Point2d>>();
            foreach (var p in ps) { var l = new List<Point2d>(p.Count); foreach (var q in p) l.Add(new Point2d(q.x, q.y)); if (l.Count >= 3) o.Add(l); }
            return o;
        }
        internal static PathsD Clip(ClipType op, PathsD subject, PathsD clip, FillRule rule)
        {
            return Clipper.BooleanOp(op, subject, clip ?? new PathsD(), rule, Precision);
        }
        /// <summary>Normalised loops: outer loops counter-clockwise, holes clockwise.</summary>
        internal static PathsD Normalize(PathsD p, FillRule rule) { return Clip(ClipType.Union, p, null, rule); }
        internal static double Area(PathsD p) { return Math.Abs(Clipper.Area(p)) < 1e-12 ? 0 : Clipper.Area(p); }
        /// <summary>Splits normalised loops into faces: each outer loop with its direct holes.</summary>
        internal static List<PathsD> Faces(PathsD p)
        {
            var tree = new PolyTreeD();
            Clipper.BooleanOp(ClipType.Union, p, new PathsD(), tree, FillRule.NonZero, Precision);
            var o = new List<PathsD>();
            Walk(tree, o);
            return o;
        }
        static void Walk(PolyPathD node, List<PathsD> o)
        {
            for (int i = 0; i < node.Count; i++)
            {
                var outer = (PolyPathD)node[i];
                var face = new PathsD { outer.Polygon };
                for (int j = 0; j < outer.Count; j++)
                {
                    var hole = (PolyPathD)outer[j];
                    face.Add(hole.Polygon);
                    Walk(hole, o);                    // islands inside a hole are faces of their own
                }
                o.Add(face);
            }
        }
    }
}
