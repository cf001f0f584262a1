// Part of the plain stand-in for AutoCAD's API: area entities (Hatch, Region); their boolean and area work is done by Clipper2.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Clipper2Lib;

namespace Autodesk.AutoCAD.DatabaseServices
{
    [Flags]
    public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16, NotClosed = 32, SelfIntersecting = 64, TextIsland = 128, Duplicate = 256 }
    public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }
    public enum BooleanOperationType { BoolUnite = 0, BoolIntersect = 1, BoolSubtract = 2 }

    /// <summary>One hatch boundary loop as bulged vertices (the source entities' ids kept for associativity).</summary>
    sealed class HatchLoop
    {
        public HatchLoopTypes Type; public List<Point2d> Pts = new List<Point2d>(); public List<double> Bulges = new List<double>();
        public List<ObjectId> Ids = new List<ObjectId>();
    }

    public class Hatch : Entity
    {
        string pattern = "SOLID"; HatchPatternType ptype = HatchPatternType.PreDefined;
        double angle, space = 1, scale = 1, elevation; bool associative; Vector3d normal = Vector3d.ZAxis;
        List<HatchLoop> loops = new List<HatchLoop>();

        public Hatch() { }
        public string PatternName { get { return pattern; } }
        public HatchPatternType PatternType { get { return ptype; } }
        public double PatternAngle { get { return angle; } set { AssertWriteEnabled(); angle = value; } }
        public double PatternSpace { get { return space; } set { AssertWriteEnabled(); space = value; } }
        public double PatternScale { get { return scale; } set { AssertWriteEnabled(); scale = value; } }
        public bool Associative { get { return associative; } set { AssertWriteEnabled(); associative = value; } }
        public double Elevation { get { return elevation; } set { AssertWriteEnabled(); elevation = value; } }
        public Vector3d Normal { get { return normal; } set { AssertWriteEnabled(); normal = value; } }
        public int NumberOfLoops { get { return loops.Count; } }
        public bool IsSolidFill { get { return string.Equals(pattern, "SOLID", StringComparison.OrdinalIgnoreCase); } }

        public void SetHatchPattern(HatchPatternType patType, string patName) { AssertWriteEnabled(); ptype = patType; pattern = patName ?? ""; }
        /// <summary>Regenerates the pattern lines; the stand-in draws none, so nothing to do.</summary>
        public void EvaluateHatch(bool underEstimateNumLines) { }

        /// <summary>A polyline loop: vertices with the bulge of the segment starting at each.</summary>
        public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges)
        {
            AssertWriteEnabled();
            var l = new HatchLoop { Type = loopType };
            for (int i = 0; i < vertices.Count; i++) { l.Pts.Add(vertices[i]); l.Bulges.Add(bulges != null && i < bulges.Count ? bulges[i] : 0); }
            loops.Add(l);
        }
        /// <summary>A loop from boundary entities (closed polylines, circles, or lines/arcs/polylines joined end to end).</summary>
        public void AppendLoop(HatchLoopTypes loopType, ObjectIdCollection dbObjIds)
        {
            AssertWriteEnabled();
            var l = new HatchLoop { Type = loopType };
            foreach (ObjectId id in dbObjIds)
            {
                var e = id.Obj as Entity; if (e == null) throw new ArgumentException("eInvalidInput: boundary " + id);
                l.Ids.Add(id);
                if (e is Circle)
                {
                    var c = (Circle)e;
                    l.Pts.Add(new Point2d(c.Center.X - c.Radius, c.Center.Y)); l.Bulges.Add(1);
                    l.Pts.Add(new Point2d(c.Center.X + c.Radius, c.Center.Y)); l.Bulges.Add(1);
                }
                else if (e is Polyline) ((Polyline)e).Loop(l.Pts, l.Bulges);
                else if (e is Line) { l.Pts.Add(new Point2d(((Line)e).StartPoint.X, ((Line)e).StartPoint.Y)); l.Bulges.Add(0); }
                else if (e is Arc) { var a = (Arc)e; l.Pts.Add(new Point2d(a.StartPoint.X, a.StartPoint.Y)); l.Bulges.Add(Math.Tan(a.TotalAngle / 4)); }
                else throw new ArgumentException("eInvalidInput: " + e.GetType().Name + " cannot bound a hatch");
            }
            loops.Add(l);
        }

        /// <summary>Hatched area: loops nested at an odd depth (islands) are left out, as AutoCAD's normal style does;
        /// each loop's area is exact, arcs included (hatch loops never cross).</summary>
        public double Area
        {
            get
            {
                var polys = loops.Select(l => EntGeo.Polygon(l.Pts, l.Bulges, true)).ToList(); double a = 0;
                for (int i = 0; i < loops.Count; i++)
                {
                    if (polys[i].Count < 3) continue;
                    int depth = 0;
                    for (int j = 0; j < loops.Count; j++)
                        if (j != i && polys[j].Count >= 3 && Clipper.PointInPolygon(new PointD(polys[i][0].X, polys[i][0].Y), EntGeo.ToPaths(new[] { polys[j] })[0]) == PointInPolygonResult.IsInside) depth++;
                    double s = Math.Abs(EntGeo.LoopArea(loops[i].Pts, loops[i].Bulges));
                    a += depth % 2 == 0 ? s : -s;
                }
                return Math.Abs(a);
            }
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                var e = new Extents3d();
                foreach (var l in loops)
                {
                    int n = l.Pts.Count;
                    for (int i = 0; i < n; i++) EntGeo.AddSeg(ref e, l.Pts[i], l.Pts[(i + 1) % n], l.Bulges[i], elevation);
                }
                if (e.IsEmpty) throw EntGeo.Invalid("hatch without loops");
                return e;
            }
        }
        public override void TransformBy(Matrix3d m)
        {
            AssertWriteEnabled(); double ang, k; bool mir; EntGeo.Decompose(m, out ang, out k, out mir);
            foreach (var l in loops)
                for (int i = 0; i < l.Pts.Count; i++)
                {
                    var p = new Point3d(l.Pts[i].X, l.Pts[i].Y, elevation).TransformBy(m);
                    l.Pts[i] = new Point2d(p.X, p.Y); if (mir) l.Bulges[i] = -l.Bulges[i];
                }
            elevation = new Point3d(0, 0, elevation).TransformBy(m).Z;
            angle += ang; if (ptype == HatchPatternType.UserDefined) space *= k; else scale *= k;
        }
        internal override string Describe()
        {
            return "pattern " + pattern + (IsSolidFill ? "" : ptype == HatchPatternType.UserDefined ? " space " + EntGeo.N(space) : " scale " + EntGeo.N(scale))
                + (angle != 0 ? " angle " + EntGeo.Deg(angle) : "") + ", " + loops.Count + " loop(s), area " + EntGeo.N(Area);
        }
    }

    /// <summary>A planar area bounded by closed loops, kept as polygons (outer loops counter-clockwise, holes clockwise).</summary>
    public class Region : Entity
    {
        /// <summary>
        /// Regions here keep only straight-edged polygons, so circles and arcs are stored as chains
        /// of chords; AutoCAD regions keep the exact curves.
        /// </summary>
        List<Point2d> pts = new List<Point2d>(); List<int> counts = new List<int>(); double z;

        public Region() { }
        PathsD Paths()
        {
            var ps = new PathsD(); int at = 0;
            foreach (int n in counts) { var p = new PathD(n); for (int i = 0; i < n; i++) p.Add(new PointD(pts[at + i].X, pts[at + i].Y)); ps.Add(p); at += n; }
            return ps;
        }
        void SetPaths(PathsD ps)
        {
            pts.Clear(); counts.Clear();
            foreach (var l in EntGeo.FromPaths(ps)) { pts.AddRange(l); counts.Add(l.Count); }
        }
        public bool IsNull { get { return counts.Count == 0; } }
        /// <summary>
        /// Area and Perimeter are taken from the chord polygons. A region made from circles or arcs
        /// therefore differs slightly from AutoCAD's exact curved values.
        /// </summary>
        public double Area { get { return Math.Abs(EntGeo.Area(Paths())); } }
        public double Perimeter
        {
            get
            {
                double s = 0; int at = 0;
                foreach (int n in counts) { for (int i = 0; i < n; i++) s += pts[at + i].GetDistanceTo(pts[at + (i + 1) % n]); at += n; }
                return s;
            }
        }

        /// <summary>One region per closed loop: closed polylines and circles each make one; lines, arcs and open
        /// polylines are joined end to end into loops. Curves that close no loop are left out.</summary>
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments)
        {
            var loops = new List<List<Point2d>>(); var open = new List<List<Point2d>>(); var src = new List<Entity>();
            double z = 0;
            foreach (DBObject o in curveSegments)
            {
                var pl = o as Polyline;
                if (pl != null && pl.NumberOfVertices > 1)
                {
                    z = pl.Elevation;
                    if (pl.Closed || pl.GetPoint2dAt(0).GetDistanceTo(pl.GetPoint2dAt(pl.NumberOfVertices - 1)) < 1e-9) { loops.Add(pl.Outline()); src.Add(pl); }
                    else { var a = new List<Point2d>(); var b = new List<double>(); pl.Loop(a, b); open.Add(EntGeo.Polygon(a, b, false)); }
                }
                else if (o is Circle) { var c = (Circle)o; z = c.Center.Z; loops.Add(EntGeo.CirclePolygon(new Point2d(c.Center.X, c.Center.Y), c.Radius)); src.Add(c); }
                else if (o is Line) { var l = (Line)o; z = l.StartPoint.Z; open.Add(new List<Point2d> { new Point2d(l.StartPoint.X, l.StartPoint.Y), new Point2d(l.EndPoint.X, l.EndPoint.Y) }); }
                else if (o is Arc)
                {
                    var a = (Arc)o; z = a.Center.Z; var l = new List<Point2d>();
                    int k = Math.Max(2, (int)Math.Ceiling(a.TotalAngle / EntGeo.ArcStep));
                    for (int j = 0; j <= k; j++) { var p = a.GetPointAtParameter(a.StartParam + a.TotalAngle * j / k); l.Add(new Point2d(p.X, p.Y)); }
                    open.Add(l);
                }
            }
            loops.AddRange(Chain(open));
            var r = new DBObjectCollection();
            foreach (var l in loops)
            {
                var g = new Region { z = z };
                g.SetPaths(EntGeo.Normalize(EntGeo.ToPaths(new[] { l }), FillRule.NonZero));
                if (g.IsNull) continue;
                var first = curveSegments.Count > 0 ? curveSegments[0] as Entity : null;
                if (first != null) EntGeo.Props(first, g);
                r.Add(g);
            }
            return r;
        }
        /// <summary>Joins open pieces whose ends meet into closed loops.</summary>
        static List<List<Point2d>> Chain(List<List<Point2d>> pieces)
        {
            const double tol = 1e-6;
            var left = new List<List<Point2d>>(pieces); var o = new List<List<Point2d>>();
            while (left.Count > 0)
            {
                var cur = new List<Point2d>(left[0]); left.RemoveAt(0);
                bool grew = true;
                while (grew && cur[0].GetDistanceTo(cur[cur.Count - 1]) > tol)
                {
                    grew = false;
                    for (int i = 0; i < left.Count; i++)
                    {
                        var p = left[i]; var end = cur[cur.Count - 1];
                        if (p[0].GetDistanceTo(end) <= tol) { cur.AddRange(p.Skip(1)); }
                        else if (p[p.Count - 1].GetDistanceTo(end) <= tol) { var q = new List<Point2d>(p); q.Reverse(); cur.AddRange(q.Skip(1)); }
                        else continue;
                        left.RemoveAt(i); grew = true; break;
                    }
                }
                if (cur.Count > 3 && cur[0].GetDistanceTo(cur[cur.Count - 1]) <= tol) { cur.RemoveAt(cur.Count - 1); o.Add(cur); }
            }
            return o;
        }

        /// <summary>Unites, intersects or subtracts the other region into this one; the other is left empty, as in AutoCAD.</summary>
        public void BooleanOperation(BooleanOperationType operation, Region otherRegion)
        {
            if (otherRegion == null) throw new ArgumentNullException("otherRegion");
            AssertWriteEnabled(); otherRegion.AssertWriteEnabled();
            var op = operation == BooleanOperationType.BoolUnite ? ClipType.Union : operation == BooleanOperationType.BoolIntersect ? ClipType.Intersection : ClipType.Difference;
            SetPaths(EntGeo.Clip(op, Paths(), otherRegion.Paths(), FillRule.NonZero));
            otherRegion.pts.Clear(); otherRegion.counts.Clear();
        }

        /// <summary>A region of several separate faces explodes into one region per face; a single face explodes into the lines of its loops.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            var faces = EntGeo.Faces(Paths());
            if (faces.Count > 1)
            {
                foreach (var f in faces) { var g = new Region { z = z }; g.SetPaths(f); EntGeo.Props(this, g); entitySet.Add(g); }
                return;
            }
            int at = 0;
            foreach (int n in counts)
            {
                for (int i = 0; i < n; i++)
                {
                    Point2d a = pts[at + i], b = pts[at + (i + 1) % n];
                    // A single-face region explodes into straight lines only, and each former arc
                    // comes out as many short lines. AutoCAD gives arcs back for curved edges.
                    var l = new Line(new Point3d(a.X, a.Y, z), new Point3d(b.X, b.Y, z)); EntGeo.Props(this, l); entitySet.Add(l);
                }
                at += n;
            }
        }
        public override Extents3d GeometricExtents
        {
            get
            {
                if (IsNull) throw EntGeo.Invalid("empty region");
                var e = new Extents3d(); foreach (var p in pts) e.AddPoint(new Point3d(p.X, p.Y, z)); return e;
            }
        }
        public override void TransformBy(Matrix3d m)
        {
            AssertWriteEnabled();
            for (int i = 0; i < pts.Count; i++) { var p = new Point3d(pts[i].X, pts[i].Y, z).TransformBy(m); pts[i] = new Point2d(p.X, p.Y); }
            z = new Point3d(0, 0, z).TransformBy(m).Z;
            SetPaths(EntGeo.Normalize(Paths(), FillRule.NonZero));   // a mirror turns the loops round
        }
        internal override string Describe()
        {
            return counts.Count + " loop(s), " + EntGeo.Faces(Paths()).Count + " face(s), area " + EntGeo.N(Area) + ", perimeter " + EntGeo.N(Perimeter);
        }
    }
}
