// Part of the plain stand-in for AutoCAD's API: bounding boxes (namespace DatabaseServices, as in AutoCAD).
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Axis-aligned box. A default <c>new Extents3d()</c> is empty (like AutoCAD's native default extents):
    /// its Min/MaxPoint read as the origin, but the first AddPoint/AddExtents takes the added box as a whole.
    /// </summary>
    public struct Extents3d
    {
        Point3d min, max; bool set;
        public Extents3d(Point3d min, Point3d max) { this.min = min; this.max = max; set = true; }
        public Point3d MinPoint { get { return min; } }
        public Point3d MaxPoint { get { return max; } }
        public void AddPoint(Point3d p)
        {
            if (!set) { min = max = p; set = true; return; }
            min = new Point3d(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
            max = new Point3d(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
        }
        public void AddExtents(Extents3d e)
        {
            if (!e.set) return;
            if (!set) { this = e; return; }
            AddPoint(e.min); AddPoint(e.max);
        }
        /// <summary>Box around the eight transformed corners.</summary>
        public void TransformBy(Matrix3d m)
        {
            if (!set) return;
            Point3d a = min, b = max; set = false;
            for (int i = 0; i < 8; i++)
                AddPoint(new Point3d((i & 1) == 0 ? a.X : b.X, (i & 2) == 0 ? a.Y : b.Y, (i & 4) == 0 ? a.Z : b.Z).TransformBy(m));
        }
        internal bool IsEmpty { get { return !set; } }
        public static bool operator ==(Extents3d a, Extents3d b) { return a.min == b.min && a.max == b.max; }
        public static bool operator !=(Extents3d a, Extents3d b) { return !(a == b); }
        public override bool Equals(object o) { return o is Extents3d && this == (Extents3d)o; }
        public override int GetHashCode() { return min.GetHashCode() ^ (max.GetHashCode() * 397); }
        public override string ToString() { return "(" + min + "," + max + ")"; }
    }

    /// <summary>
    /// This Extents2d only stores and compares its two corners; AutoCAD's Extents2d can also grow
    /// with AddPoint and AddExtents.
    /// </summary>
    public struct Extents2d
    {
        Point2d min, max;
        public Extents2d(Point2d min, Point2d max) { this.min = min; this.max = max; }
        public Extents2d(double minX, double minY, double maxX, double maxY) : this(new Point2d(minX, minY), new Point2d(maxX, maxY)) { }
        public Point2d MinPoint { get { return min; } }
        public Point2d MaxPoint { get { return max; } }
        public static bool operator ==(Extents2d a, Extents2d b) { return a.min == b.min && a.max == b.max; }
        public static bool operator !=(Extents2d a, Extents2d b) { return !(a == b); }
        public override bool Equals(object o) { return o is Extents2d && this == (Extents2d)o; }
        public override int GetHashCode() { return min.GetHashCode() ^ (max.GetHashCode() * 397); }
        public override string ToString() { return "(" + min + "," + max + ")"; }
    }
}
