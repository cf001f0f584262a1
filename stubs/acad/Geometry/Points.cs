// Part of the plain stand-in for AutoCAD's API: points, vectors and scale factors (real arithmetic).
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d
    {
        double x, y;
        public Point2d(double x, double y) { this.x = x; this.y = y; }
        public double X { get { return x; } }
        public double Y { get { return y; } }
        public static Point2d Origin { get { return new Point2d(0, 0); } }
        public double GetDistanceTo(Point2d p) { return Math.Sqrt((x - p.x) * (x - p.x) + (y - p.y) * (y - p.y)); }
        public Vector2d GetVectorTo(Point2d p) { return new Vector2d(p.x - x, p.y - y); }
        public Point2d TransformBy(Matrix3d m) { var q = new Point3d(x, y, 0).TransformBy(m); return new Point2d(q.X, q.Y); }
        public bool IsEqualTo(Point2d p) { return GetDistanceTo(p) <= 1e-10; }
        public double[] ToArray() { return new[] { x, y }; }
        public static Point2d operator +(Point2d p, Vector2d v) { return new Point2d(p.x + v.X, p.y + v.Y); }
        public static Point2d operator -(Point2d p, Vector2d v) { return new Point2d(p.x - v.X, p.y - v.Y); }
        public static Vector2d operator -(Point2d a, Point2d b) { return new Vector2d(a.x - b.x, a.y - b.y); }
        /// <summary>
        /// The == operators on points and vectors in this file compare coordinates exactly, while
        /// AutoCAD's compare within the global tolerance. Here (0,0) and (1e-12,0) are not ==, yet
        /// IsEqualTo still treats them as equal.
        /// </summary>
        public static bool operator ==(Point2d a, Point2d b) { return a.x == b.x && a.y == b.y; }
        public static bool operator !=(Point2d a, Point2d b) { return !(a == b); }
        public override bool Equals(object o) { return o is Point2d && this == (Point2d)o; }
        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() * 397); }
        public override string ToString() { return "(" + GeoFmt.S(x) + "," + GeoFmt.S(y) + ")"; }
    }

    public struct Point3d
    {
        double x, y, z;
        public Point3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public Point3d(double[] a) { x = a[0]; y = a[1]; z = a[2]; }
        public double X { get { return x; } }
        public double Y { get { return y; } }
        public double Z { get { return z; } }
        public static Point3d Origin { get { return new Point3d(0, 0, 0); } }
        public double DistanceTo(Point3d p) { return (this - p).Length; }
        public Vector3d GetVectorTo(Point3d p) { return p - this; }
        public Vector3d GetAsVector() { return new Vector3d(x, y, z); }
        public Point2d Convert2d() { return new Point2d(x, y); }
        public bool IsEqualTo(Point3d p) { return DistanceTo(p) <= 1e-10; }
        public double[] ToArray() { return new[] { x, y, z }; }
        public Point3d Add(Vector3d v) { return this + v; }
        public Point3d TransformBy(Matrix3d m)
        {
            double w = m[3, 0] * x + m[3, 1] * y + m[3, 2] * z + m[3, 3];
            if (w == 0) w = 1;
            return new Point3d((m[0, 0] * x + m[0, 1] * y + m[0, 2] * z + m[0, 3]) / w,
                               (m[1, 0] * x + m[1, 1] * y + m[1, 2] * z + m[1, 3]) / w,
                               (m[2, 0] * x + m[2, 1] * y + m[2, 2] * z + m[2, 3]) / w);
        }
        public static Point3d operator *(Matrix3d m, Point3d p) { return p.TransformBy(m); }
        public static Point3d operator +(Point3d p, Vector3d v) { return new Point3d(p.x + v.X, p.y + v.Y, p.z + v.Z); }
        public static Point3d operator -(Point3d p, Vector3d v) { return new Point3d(p.x - v.X, p.y - v.Y, p.z - v.Z); }
        public static Vector3d operator -(Point3d a, Point3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static bool operator ==(Point3d a, Point3d b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
        public static bool operator !=(Point3d a, Point3d b) { return !(a == b); }
        public override bool Equals(object o) { return o is Point3d && this == (Point3d)o; }
        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() * 397) ^ (z.GetHashCode() * 7919); }
        public override string ToString() { return "(" + GeoFmt.S(x) + "," + GeoFmt.S(y) + "," + GeoFmt.S(z) + ")"; }
    }

    public struct Vector2d
    {
        double x, y;
        public Vector2d(double x, double y) { this.x = x; this.y = y; }
        public double X { get { return x; } }
        public double Y { get { return y; } }
        public static Vector2d XAxis { get { return new Vector2d(1, 0); } }
        public static Vector2d YAxis { get { return new Vector2d(0, 1); } }
        public double Length { get { return Math.Sqrt(x * x + y * y); } }
        /// <summary>Angle from the X axis, 0..2π.</summary>
        public double Angle { get { double a = Math.Atan2(y, x); return a < 0 ? a + 2 * Math.PI : a; } }
        public double DotProduct(Vector2d v) { return x * v.x + y * v.y; }
        public Vector2d GetNormal() { double l = Length; return l == 0 ? this : new Vector2d(x / l, y / l); }
        public Vector2d GetPerpendicularVector() { return new Vector2d(-y, x); }
        public double GetAngleTo(Vector2d v) { double c = DotProduct(v) / (Length * v.Length); return Math.Acos(Math.Max(-1, Math.Min(1, c))); }
        public bool IsZeroLength() { return Length <= 1e-12; }
        public static Vector2d operator *(Vector2d v, double k) { return new Vector2d(v.x * k, v.y * k); }
        public static Vector2d operator *(double k, Vector2d v) { return new Vector2d(v.x * k, v.y * k); }
        public static Vector2d operator /(Vector2d v, double k) { return new Vector2d(v.x / k, v.y / k); }
        public static Vector2d operator +(Vector2d a, Vector2d b) { return new Vector2d(a.x + b.x, a.y + b.y); }
        public static Vector2d operator -(Vector2d a, Vector2d b) { return new Vector2d(a.x - b.x, a.y - b.y); }
        public static Vector2d operator -(Vector2d v) { return new Vector2d(-v.x, -v.y); }
        public static bool operator ==(Vector2d a, Vector2d b) { return a.x == b.x && a.y == b.y; }
        public static bool operator !=(Vector2d a, Vector2d b) { return !(a == b); }
        public override bool Equals(object o) { return o is Vector2d && this == (Vector2d)o; }
        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() * 397); }
        public override string ToString() { return "(" + GeoFmt.S(x) + "," + GeoFmt.S(y) + ")"; }
    }

    public struct Vector3d
    {
        double x, y, z;
        public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public double X { get { return x; } }
        public double Y { get { return y; } }
        public double Z { get { return z; } }
        public static Vector3d XAxis { get { return new Vector3d(1, 0, 0); } }
        public static Vector3d YAxis { get { return new Vector3d(0, 1, 0); } }
        public static Vector3d ZAxis { get { return new Vector3d(0, 0, 1); } }
        public double Length { get { return Math.Sqrt(x * x + y * y + z * z); } }
        public double DotProduct(Vector3d v) { return x * v.x + y * v.y + z * v.z; }
        public Vector3d CrossProduct(Vector3d v) { return new Vector3d(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x); }
        public Vector3d GetNormal() { double l = Length; return l == 0 ? this : new Vector3d(x / l, y / l, z / l); }
        public double GetAngleTo(Vector3d v) { double c = DotProduct(v) / (Length * v.Length); return Math.Acos(Math.Max(-1, Math.Min(1, c))); }
        public bool IsZeroLength() { return Length <= 1e-12; }
        public Vector2d Convert2d() { return new Vector2d(x, y); }
        public double[] ToArray() { return new[] { x, y, z }; }
        public Vector3d TransformBy(Matrix3d m)
        {
            return new Vector3d(m[0, 0] * x + m[0, 1] * y + m[0, 2] * z,
                                m[1, 0] * x + m[1, 1] * y + m[1, 2] * z,
                                m[2, 0] * x + m[2, 1] * y + m[2, 2] * z);
        }
        public static Vector3d operator *(Matrix3d m, Vector3d v) { return v.TransformBy(m); }
        public static Vector3d operator *(Vector3d v, double k) { return new Vector3d(v.x * k, v.y * k, v.z * k); }
        public static Vector3d operator *(double k, Vector3d v) { return new Vector3d(v.x * k, v.y * k, v.z * k); }
        public static Vector3d operator /(Vector3d v, double k) { return new Vector3d(v.x / k, v.y / k, v.z / k); }
        public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3d operator -(Vector3d v) { return new Vector3d(-v.x, -v.y, -v.z); }
        public static bool operator ==(Vector3d a, Vector3d b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
        public static bool operator !=(Vector3d a, Vector3d b) { return !(a == b); }
        public override bool Equals(object o) { return o is Vector3d && this == (Vector3d)o; }
        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() * 397) ^ (z.GetHashCode() * 7919); }
        public override string ToString() { return "(" + GeoFmt.S(x) + "," + GeoFmt.S(y) + "," + GeoFmt.S(z) + ")"; }
    }

    public struct Scale3d
    {
        double x, y, z;
        public Scale3d(double factor) { x = y = z = factor; }
        public Scale3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public double X { get { return x; } }
        public double Y { get { return y; } }
        public double Z { get { return z; } }
        public static bool operator ==(Scale3d a, Scale3d b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
        public static bool operator !=(Scale3d a, Scale3d b) { return !(a == b); }
        public override bool Equals(object o) { return o is Scale3d && this == (Scale3d)o; }
        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() * 397) ^ (z.GetHashCode() * 7919); }
        public override string ToString() { return "(" + GeoFmt.S(x) + "," + GeoFmt.S(y) + "," + GeoFmt.S(z) + ")"; }
    }

    /// <summary>Number formatting shared by the stand-in (invariant culture).</summary>
    static class GeoFmt
    {
        internal static string S(double v) { return v.ToString("0.##########", CultureInfo.InvariantCulture); }
    }
}
