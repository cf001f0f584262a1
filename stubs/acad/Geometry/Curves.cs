// Part of the plain stand-in for AutoCAD's API: the few geometric (non-database) curves the plug-in uses.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public abstract class Curve2d
    {
        /// <summary>Shortest distance from the point to this curve.</summary>
        public abstract double GetDistanceTo(Point2d p);
    }

    public abstract class LinearEntity2d : Curve2d
    {
        internal Point2d p0, p1;
        public Point2d StartPoint { get { return p0; } }
        public Point2d EndPoint { get { return p1; } }
        public Vector2d Direction { get { return (p1 - p0).GetNormal(); } }
    }

    public class LineSegment2d : LinearEntity2d
    {
        public LineSegment2d(Point2d start, Point2d end) { p0 = start; p1 = end; }
        public double Length { get { return p0.GetDistanceTo(p1); } }
        public Point2d MidPoint { get { return new Point2d((p0.X + p1.X) / 2, (p0.Y + p1.Y) / 2); } }
        public override double GetDistanceTo(Point2d p)
        {
            var d = p1 - p0; double l2 = d.DotProduct(d);
            if (l2 == 0) return p.GetDistanceTo(p0);
            double t = Math.Max(0, Math.Min(1, (p - p0).DotProduct(d) / l2));
            return p.GetDistanceTo(p0 + d * t);
        }
    }

    public abstract class Curve3d
    {
    }

    /// <summary>Circular arc in the plane of its normal; angles measured from the reference (X) axis, counter-clockwise.</summary>
    public class CircularArc3d : Curve3d
    {
        Point3d center; Vector3d normal; double radius, startAngle, endAngle;
        public CircularArc3d(Point3d center, Vector3d normal, double radius) : this(center, normal, Vector3d.XAxis, radius, 0, 2 * Math.PI) { }
        /// <summary>
        /// The refVec argument is ignored here, unlike AutoCAD, where it sets the direction from
        /// which the start and end angles are measured.
        /// </summary>
        public CircularArc3d(Point3d center, Vector3d normal, Vector3d refVec, double radius, double startAngle, double endAngle)
        { this.center = center; this.normal = normal; this.radius = radius; this.startAngle = startAngle; this.endAngle = endAngle; }
        public Point3d Center { get { return center; } }
        public Vector3d Normal { get { return normal; } }
        public double Radius { get { return radius; } }
        public double StartAngle { get { return startAngle; } }
        public double EndAngle { get { return endAngle; } }
        public Point3d StartPoint { get { return PointAt(startAngle); } }
        public Point3d EndPoint { get { return PointAt(endAngle); } }
        /// <summary>
        /// Points are placed in a plane parallel to world X-Y at the centre's Z, and the normal is
        /// ignored; AutoCAD places them in the arc's own plane. With center (0,0,5), radius 2 and
        /// angle π/2, the point here is (0,2,5) for any normal.
        /// </summary>
        Point3d PointAt(double a) { return new Point3d(center.X + radius * Math.Cos(a), center.Y + radius * Math.Sin(a), center.Z); }
    }
}
