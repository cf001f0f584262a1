// Part of the plain stand-in for AutoCAD's API: curve entities (Curve, Line, Arc, Circle, Polyline2d/3d) with real geometry.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class Curve : Entity
    {
        internal static InvalidOperationException NA() { return new InvalidOperationException("eNotApplicable"); }
        public virtual Point3d StartPoint { get { return GetPointAtParameter(StartParam); } set { throw NA(); } }
        public virtual Point3d EndPoint { get { return GetPointAtParameter(EndParam); } set { throw NA(); } }
        public virtual double StartParam { get { throw NA(); } }
        public virtual double EndParam { get { throw NA(); } }
        public virtual double Area { get { throw NA(); } }
        public virtual Point3d GetPointAtParameter(double t) { throw NA(); }
        public virtual double GetDistanceAtParameter(double t) { throw NA(); }
    }

    public class Line : Curve
    {
        Point3d p0, p1;
        public Line() { }
        public Line(Point3d start, Point3d end) { p0 = start; p1 = end; }
        public override Point3d StartPoint { get { return p0; } set { AssertWriteEnabled(); p0 = value; } }
        public override Point3d EndPoint { get { return p1; } set { AssertWriteEnabled(); p1 = value; } }
        public double Length { get { return p0.DistanceTo(p1); } }
        public double Angle { get { var v = p1 - p0; double a = Math.Atan2(v.Y, v.X); return a < 0 ? a + 2 * Math.PI : a; } }
        public Vector3d Delta { get { return p1 - p0; } }
        public override double StartParam { get { return 0; } }
        public override double EndParam { get { return Length; } }
        public override double Area { get { return 0; } }
        /// <summary>
        /// A parameter outside 0..Length is not rejected here; it gives a point on the line
        /// extended past p0 or p1, while AutoCAD throws for a parameter off the curve.
        /// </summary>
        public override Point3d GetPointAtParameter(double t) { double l = Length; return l == 0 ? p0 : p0 + (p1 - p0) * (t / l); }
        public override double GetDistanceAtParameter(double t) { return t; }
        public override Extents3d GeometricExtents { get { var e = new Extents3d(p0, p0); e.AddPoint(p1); return e; } }
        public override void TransformBy(Matrix3d m) { AssertWriteEnabled(); p0 = p0.TransformBy(m); p1 = p1.TransformBy(m); }
        internal override string Describe() { return "from " + EntGeo.P(p0) + " to " + EntGeo.P(p1) + " len " + EntGeo.N(Length); }
    }

    /// <summary>Counter-clockwise arc about its centre; angles in radians from the X axis.</summary>
    public class Arc : Curve
    {
        Point3d center; Vector3d normal = Vector3d.ZAxis; double radius, a0, a1;
        public Arc() { }
        public Arc(Point3d center, double radius, double startAngle, double endAngle) : this(center, Vector3d.ZAxis, radius, startAngle, endAngle) { }
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
        { this.center = center; this.normal = normal; this.radius = radius; a0 = Norm(startAngle); a1 = Norm(endAngle); }
        internal static double Norm(double a) { a %= 2 * Math.PI; if (a < 0) a += 2 * Math.PI; return a; }
        public Point3d Center { get { return center; } set { AssertWriteEnabled(); center = value; } }
        public Vector3d Normal { get { return normal; } set { AssertWriteEnabled(); normal = value; } }
        public double Radius { get { return radius; } set { AssertWriteEnabled(); radius = value; } }
        public double StartAngle { get { return a0; } set { AssertWriteEnabled(); a0 = Norm(value); } }
        public double EndAngle { get { return a1; } set { AssertWriteEnabled(); a1 = Norm(value); } }
        public double TotalAngle { get { return a1 > a0 ? a1 - a0 : a1 - a0 + 2 * Math.PI; } }
        public double Length { get { return radius * TotalAngle; } }
        public override double StartParam { get { return a0; } }
        public override double EndParam { get { return a0 + TotalAngle; } }
        public override double Area { get { double t = TotalAngle; return radius * radius / 2 * (t - Math.Sin(t)); } }
        /// <summary>
        /// The point is built in the world XY plane at the centre's Z, so Normal is ignored here,
        /// unlike AutoCAD, whose arc lies in the plane its normal defines.
        /// </summary>
        public override Point3d GetPointAtParameter(double t) { return new Point3d(center.X + radius * Math.Cos(t), center.Y + radius * Math.Sin(t), center.Z); }
        public override double GetDistanceAtParameter(double t) { return radius * (t - a0); }
        public override Extents3d GeometricExtents { get { var e = new Extents3d(); EntGeo.AddArc(ref e, center, radius, a0, a0 + TotalAngle); return e; } }
        public override void TransformBy(Matrix3d m)
        {
            AssertWriteEnabled(); double ang, k; bool mir; EntGeo.Decompose(m, out ang, out k, out mir);
            Point3d s = StartPoint.TransformBy(m), e = EndPoint.TransformBy(m);
            center = center.TransformBy(m); radius *= k;
            if (mir) { var t = s; s = e; e = t; }
            a0 = Norm(Math.Atan2(s.Y - center.Y, s.X - center.X)); a1 = Norm(Math.Atan2(e.Y - center.Y, e.X - center.X));
        }
        internal override string Describe()
        { return "center " + EntGeo.P(center) + " radius " + EntGeo.N(radius) + " start " + EntGeo.Deg(a0) + " end " + EntGeo.Deg(a1) + " len " + EntGeo.N(Length); }
    }

    public class Circle : Curve
    {
        Point3d center; Vector3d normal = Vector3d.ZAxis; double radius;
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { this.center = center; this.normal = normal; this.radius = radius; }
        public Point3d Center { get { return center; } set { AssertWriteEnabled(); center = value; } }
        public Vector3d Normal { get { return normal; } set { AssertWriteEnabled(); normal = value; } }
        public double Radius { get { return radius; } set { AssertWriteEnabled(); radius = value; } }
        public double Diameter { get { return 2 * radius; } set { AssertWriteEnabled(); radius = value / 2; } }
        public double Circumference { get { return 2 * Math.PI * radius; } }
        public override double StartParam { get { return 0; } }
        public override double EndParam { get { return 2 * Math.PI; } }
        public override double Area { get { return Math.PI * radius * radius; } }
        public override Point3d GetPointAtParameter(double t) { return new Point3d(center.X + radius * Math.Cos(t), center.Y + radius * Math.Sin(t), center.Z); }
        public override double GetDistanceAtParameter(double t) { return radius * t; }
        public override Extents3d GeometricExtents
        { get { return new Extents3d(new Point3d(center.X - radius, center.Y - radius, center.Z), new Point3d(center.X + radius, center.Y + radius, center.Z)); } }
        /// <summary>
        /// The radius is multiplied by the X axis's scale alone, so this stub applies a non-uniform
        /// matrix without error, whereas AutoCAD refuses to scale a circle non-uniformly.
        /// </summary>
        public override void TransformBy(Matrix3d m) { AssertWriteEnabled(); double ang, k; bool mir; EntGeo.Decompose(m, out ang, out k, out mir); center = center.TransformBy(m); radius *= k; }
        internal override string Describe() { return "center " + EntGeo.P(center) + " radius " + EntGeo.N(radius) + " area " + EntGeo.N(Area); }
    }

    /// <summary>Old-style 2-D polyline; the plug-in only tells it apart by type.</summary>
    public class Polyline2d : Curve { }

    /// <summary>3-D polyline; the plug-in only tells it apart by type.</summary>
    public class Polyline3d : Curve { }
}
