// Part of the plain stand-in for AutoCAD's API: spatial (xclip) filters kept as stored state.
using System;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices.Filters
{
    public abstract class Filter : DBObject { }

    public struct SpatialFilterDefinition
    {
        readonly Point2d[] points; readonly Vector3d normal; readonly double elevation, frontClip, backClip; readonly bool enabled;
        public SpatialFilterDefinition(Point2dCollection points, Vector3d normal, double elevation, double frontClip, double backClip, bool enabled)
        {
            this.points = points == null ? new Point2d[0] : points.ToArray();
            this.normal = normal; this.elevation = elevation; this.frontClip = frontClip; this.backClip = backClip; this.enabled = enabled;
        }
        public Point2dCollection GetPoints() { return new Point2dCollection(points ?? new Point2d[0]); }
        internal Vector3d Normal { get { return normal; } }
        internal double Elevation { get { return elevation; } }
    }

    /// <summary>The clip boundary of a block reference (its extension dictionary, ACAD_FILTER → SPATIAL). The points
    /// are in clip space: the plane through Normal·Elevation with the drawing's X/Y axes when Normal is Z.</summary>
    public sealed class SpatialFilter : Filter
    {
        internal SpatialFilterDefinition definition;
        internal Matrix3d inverseBlock = Matrix3d.Identity;
        public SpatialFilterDefinition Definition { get { return definition; } set { AssertWriteEnabled(); definition = value; } }
        public Matrix3d OriginalInverseBlockTransform { get { return inverseBlock; } }
        public Matrix3d ClipSpaceToWorldCoordinateSystemTransform
        {
            get
            {
                // AutoCAD's arbitrary axis rule gives the plane's X and Y axes.
                var n = definition.Normal.Length == 0 ? Vector3d.ZAxis : definition.Normal.GetNormal();
                var ax = (Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Vector3d.YAxis : Vector3d.ZAxis).CrossProduct(n).GetNormal();
                var ay = n.CrossProduct(ax); var o = n * definition.Elevation;
                return new Matrix3d(new[] { ax.X, ay.X, n.X, o.X, ax.Y, ay.Y, n.Y, o.Y, ax.Z, ay.Z, n.Z, o.Z, 0, 0, 0, 1.0 });
            }
        }
    }
}
