// Part of the plain stand-in for AutoCAD's API: the lightweight polyline (vertices, bulges, widths) with real geometry.
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum SegmentType { Line = 0, Arc = 1, Coincident = 2, Point = 3, Empty = 4 }

    /// <summary>One polyline vertex: its point in the polyline's plane, the bulge of the segment that starts here and its widths.</summary>
    struct PlVertex { public Point2d Pt; public double Bulge, StartWidth, EndWidth; }

    public class Polyline : Curve
    {
        List<PlVertex> v = new List<PlVertex>();
        bool closed; double elevation; Vector3d normal = Vector3d.ZAxis;

        public Polyline() { }
        public Polyline(int vertices) { }

        PlVertex At(int i) { if (i < 0 || i >= v.Count) throw new ArgumentOutOfRangeException("index", "eInvalidIndex"); return v[i]; }
        void Set(int i, PlVertex x) { AssertWriteEnabled(); At(i); v[i] = x; }
        int Segments { get { return v.Count < 2 ? 0 : closed ? v.Count : v.Count - 1; } }
        Point2d Next(int i) { return v[(i + 1) % v.Count].Pt; }

        public int NumberOfVertices { get { return v.Count; } }
        public bool Closed { get { return closed; } set { AssertWriteEnabled(); closed = value; } }
        public double Elevation { get { return elevation; } set { AssertWriteEnabled(); elevation = value; } }
        public Vector3d Normal { get { return normal; } set { AssertWriteEnabled(); normal = value; } }
        public bool IsOnlyLines { get { foreach (var x in v) if (x.Bulge != 0) return false; return true; } }
        /// <summary>The common width of every segment, 0 when the widths differ.</summary>
        public double ConstantWidth
        {
            get
            {
                if (v.Count == 0) return 0; double w = v[0].StartWidth;
                foreach (var x in v) if (x.StartWidth != w || x.EndWidth != w) return 0;
                return w;
            }
            set { AssertWriteEnabled(); for (int i = 0; i < v.Count; i++) { var x = v[i]; x.StartWidth = x.EndWidth = value; v[i] = x; } }
        }

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            AssertWriteEnabled(); if (index < 0 || index > v.Count) throw new ArgumentOutOfRangeException("index", "eInvalidIndex");
            v.Insert(index, new PlVertex { Pt = pt, Bulge = bulge, StartWidth = startWidth, EndWidth = endWidth });
        }
        public void RemoveVertexAt(int index) { AssertWriteEnabled(); At(index); v.RemoveAt(index); }
        public Point2d GetPoint2dAt(int index) { return At(index).Pt; }
        /// <summary>
        /// The vertex comes back in world coordinates with only the elevation as Z, and Normal is
        /// not applied. AutoCAD maps the point out of the polyline's plane, so results differ for
        /// any normal other than the Z axis.
        /// </summary>
        public Point3d GetPoint3dAt(int index) { var p = At(index).Pt; return new Point3d(p.X, p.Y, elevation); }
        public void SetPointAt(int index, Point2d pt) { var x = At(index); x.Pt = pt; Set(index, x); }
        public double GetBulgeAt(int index) { return At(index).Bulge; }
        public void SetBulgeAt(int index, double bulge) { var x = At(index); x.Bulge = bulge; Set(index, x); }
        public double GetStartWidthAt(int index) { return At(index).StartWidth; }
        public double GetEndWidthAt(int index) { return At(index).EndWidth; }
        public void SetStartWidthAt(int index, double w) { var x = At(index); x.StartWidth = w; Set(index, x); }
        public void SetEndWidthAt(int index, double w) { var x = At(index); x.EndWidth = w; Set(index, x); }

        public SegmentType GetSegmentType(int index)
        {
            var x = At(index);
            if (index >= Segments) return v.Count == 1 ? SegmentType.Point : SegmentType.Empty;
            if (x.Pt.GetDistanceTo(Next(index)) < 1e-12) return SegmentType.Coincident;
            return Math.Abs(x.Bulge) > 1e-12 ? SegmentType.Arc : SegmentType.Line;
        }
        /// <summary>The arc of a bulged segment, counter-clockwise in the polyline's plane.</summary>
        public CircularArc3d GetArcSegmentAt(int index)
        {
            if (GetSegmentType(index) != SegmentType.Arc) throw NA();
            Point2d p = v[index].Pt, q = Next(index); double b = v[index].Bulge;
            var c = EntGeo.ArcCenter(p, q, b); double r = EntGeo.ArcRadius(p, q, b);
            double s = Math.Atan2(p.Y - c.Y, p.X - c.X), e = Math.Atan2(q.Y - c.Y, q.X - c.X);
            if (b < 0) { var t = s; s = e; e = t; }
            s = Arc.Norm(s); e = Arc.Norm(e); if (e <= s) e += 2 * Math.PI;
            return new CircularArc3d(new Point3d(c.X, c.Y, elevation), normal, Vector3d.XAxis, r, s, e);
        }

        public double Length { get { double l = 0; for (int i = 0; i < Segments; i++) l += EntGeo.SegLength(v[i].Pt, Next(i), v[i].Bulge); return l; } }
        /// <summary>Enclosed area, taken as closed, with the bulge arcs' segments added or removed.</summary>
        public override double Area
        {
            get { if (v.Count < 2) return 0; var pts = new List<Point2d>(); var bs = new List<double>(); Loop(pts, bs); if (!closed) bs[bs.Count - 1] = 0; return Math.Abs(EntGeo.LoopArea(pts, bs)); }
        }
        public override double StartParam { get { return 0; } }
        public override double EndParam { get { return Math.Max(0, Segments); } }
        public override Point3d StartPoint { get { return GetPoint3dAt(0); } set { SetPointAt(0, new Point2d(value.X, value.Y)); } }
        public override Point3d EndPoint { get { return closed ? GetPoint3dAt(0) : GetPoint3dAt(v.Count - 1); } set { SetPointAt(closed ? 0 : v.Count - 1, new Point2d(value.X, value.Y)); } }
        public override Point3d GetPointAtParameter(double t)
        {
            if (v.Count == 0 || t < -1e-9 || t > EndParam + 1e-9) throw new ArgumentOutOfRangeException("value", "eInvalidInput");
            int i = Math.Min((int)Math.Floor(t), Segments - 1);
            if (i < 0) return GetPoint3dAt(0);
            var p = EntGeo.SegPoint(v[i].Pt, Next(i), v[i].Bulge, t - i);
            return new Point3d(p.X, p.Y, elevation);
        }
        public override double GetDistanceAtParameter(double t)
        {
            if (v.Count == 0 || t < -1e-9 || t > EndParam + 1e-9) throw new ArgumentOutOfRangeException("value", "eInvalidInput");
            double d = 0; int i = 0;
            for (; i < Segments && i + 1 <= t; i++) d += EntGeo.SegLength(v[i].Pt, Next(i), v[i].Bulge);
            if (i < Segments && t > i) d += EntGeo.SegLength(v[i].Pt, Next(i), v[i].Bulge) * (t - i);
            return d;
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                if (v.Count == 0) throw EntGeo.Invalid("polyline without vertices");
                var e = new Extents3d(GetPoint3dAt(0), GetPoint3dAt(0));
                for (int i = 0; i < Segments; i++) EntGeo.AddSeg(ref e, v[i].Pt, Next(i), v[i].Bulge, elevation);
                return e;
            }
        }
        public override void TransformBy(Matrix3d m)
        {
            AssertWriteEnabled(); double ang, k; bool mir; EntGeo.Decompose(m, out ang, out k, out mir);
            for (int i = 0; i < v.Count; i++)
            {
                var x = v[i]; var p = new Point3d(x.Pt.X, x.Pt.Y, elevation).TransformBy(m);
                x.Pt = new Point2d(p.X, p.Y); if (mir) x.Bulge = -x.Bulge; x.StartWidth *= k; x.EndWidth *= k; v[i] = x;
            }
            // Normal is left unchanged and vertices are flattened back to 2-D after transforming.
            // A transform that tilts the plane therefore does not turn the polyline's plane,
            // unlike AutoCAD, which turns the normal with it.
            elevation = new Point3d(0, 0, elevation).TransformBy(m).Z;
        }
        /// <summary>Lines and arcs, one per segment, on the polyline's layer and properties.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            for (int i = 0; i < Segments; i++)
            {
                Entity e;
                if (GetSegmentType(i) == SegmentType.Arc)
                { var a = GetArcSegmentAt(i); e = new Arc(a.Center, normal, a.Radius, a.StartAngle, a.EndAngle); }
                else { var q = Next(i); e = new Line(GetPoint3dAt(i), new Point3d(q.X, q.Y, elevation)); }
                EntGeo.Props(this, e); entitySet.Add(e);
            }
        }
        /// <summary>The outline as a polygon (arcs as chords), used by hatches and regions.</summary>
        internal List<Point2d> Outline()
        {
            var pts = new List<Point2d>(); var bs = new List<double>();
            foreach (var x in v) { pts.Add(x.Pt); bs.Add(x.Bulge); }
            return EntGeo.Polygon(pts, bs, true);
        }
        internal void Loop(List<Point2d> pts, List<double> bulges) { foreach (var x in v) { pts.Add(x.Pt); bulges.Add(x.Bulge); } }
        internal override string Describe()
        {
            var s = new System.Text.StringBuilder();
            s.Append(v.Count).Append(" vertices").Append(closed ? ", closed" : "").Append(", len ").Append(EntGeo.N(Length));
            if (closed) s.Append(", area ").Append(EntGeo.N(Area));
            if (ConstantWidth != 0) s.Append(", width ").Append(EntGeo.N(ConstantWidth));
            s.Append(":");
            foreach (var x in v) { s.Append(" ").Append(EntGeo.P(x.Pt)); if (x.Bulge != 0) s.Append(" b=").Append(EntGeo.N(x.Bulge)); }
            return s.ToString();
        }
    }
}
