// Part of the plain stand-in for AutoCAD's API: dimensions, Solid, Wipeout, Viewport and Ole2Frame (stored state, simple geometry).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>Dimension with its own Dim* values (taken from its dimension style when it is given one, then overridden).</summary>
    public abstract class Dimension : Entity
    {
        ObjectId dimStyle, textStyle, dimblk; string text = ""; Point3d textPos; double textRotation;
        double dimasz = 2.5, dimdle, dimexe = 1.25, dimexo = 0.625, dimgap = 0.625, dimtsz, dimtxt = 2.5, dimlfac = 1, dimrnd, dimscale = 1;
        int dimdec = 2, dimtad = 1; bool dimsah, dimtih, dimtoh;
        Color dimclrd = Color.FromColorIndex(ColorMethod.ByBlock, 0), dimclre = Color.FromColorIndex(ColorMethod.ByBlock, 0), dimclrt = Color.FromColorIndex(ColorMethod.ByBlock, 0);

        protected Dimension() { }
        /// <summary>The measured value (length), before DIMLFAC.</summary>
        public abstract double Measurement { get; }
        /// <summary>
        /// Setting the style copies its Dim* values into this dimension once, through FromStyle,
        /// and from then on they belong to the dimension. A later change to the style record does
        /// not reach it here. In AutoCAD, any value the dimension does not override keeps following
        /// its style.
        /// </summary>
        public ObjectId DimensionStyle { get { return dimStyle; } set { AssertWriteEnabled(); dimStyle = value; FromStyle(); } }
        public string DimensionStyleName { get { var r = dimStyle.Obj as SymbolTableRecord; return r == null ? "" : r.Name; } }
        /// <summary>The text override: empty shows the measurement, "&lt;&gt;" stands for it inside the text.</summary>
        public string DimensionText { get { return text; } set { AssertWriteEnabled(); text = value ?? ""; } }
        public ObjectId TextStyleId { get { return textStyle; } set { AssertWriteEnabled(); textStyle = value; } }
        public Point3d TextPosition { get { return textPos; } set { AssertWriteEnabled(); textPos = value; } }
        public double TextRotation { get { return textRotation; } set { AssertWriteEnabled(); textRotation = value; } }

        public double Dimasz { get { return dimasz; } set { AssertWriteEnabled(); dimasz = value; } }
        public ObjectId Dimblk { get { return dimblk; } set { AssertWriteEnabled(); dimblk = value; } }
        public Color Dimclrd { get { return dimclrd; } set { AssertWriteEnabled(); dimclrd = value; } }
        public Color Dimclre { get { return dimclre; } set { AssertWriteEnabled(); dimclre = value; } }
        public Color Dimclrt { get { return dimclrt; } set { AssertWriteEnabled(); dimclrt = value; } }
        public int Dimdec { get { return dimdec; } set { AssertWriteEnabled(); dimdec = value; } }
        public double Dimdle { get { return dimdle; } set { AssertWriteEnabled(); dimdle = value; } }
        public double Dimexe { get { return dimexe; } set { AssertWriteEnabled(); dimexe = value; } }
        public double Dimexo { get { return dimexo; } set { AssertWriteEnabled(); dimexo = value; } }
        public double Dimgap { get { return dimgap; } set { AssertWriteEnabled(); dimgap = value; } }
        public double Dimlfac { get { return dimlfac; } set { AssertWriteEnabled(); dimlfac = value; } }
        public double Dimrnd { get { return dimrnd; } set { AssertWriteEnabled(); dimrnd = value; } }
        public bool Dimsah { get { return dimsah; } set { AssertWriteEnabled(); dimsah = value; } }
        public double Dimscale { get { return dimscale; } set { AssertWriteEnabled(); dimscale = value; } }
        public int Dimtad { get { return dimtad; } set { AssertWriteEnabled(); dimtad = value; } }
        public bool Dimtih { get { return dimtih; } set { AssertWriteEnabled(); dimtih = value; } }
        public bool Dimtoh { get { return dimtoh; } set { AssertWriteEnabled(); dimtoh = value; } }
        public double Dimtsz { get { return dimtsz; } set { AssertWriteEnabled(); dimtsz = value; } }
        public double Dimtxt { get { return dimtxt; } set { AssertWriteEnabled(); dimtxt = value; } }

        /// <summary>Takes every Dim* value the style record has under the same name.</summary>
        void FromStyle()
        {
            var st = dimStyle.Obj; if (st == null) return;
            foreach (var p in typeof(Dimension).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!p.Name.StartsWith("Dim") || p.Name.Length > 7 || !p.CanWrite) continue;
                var sp = st.GetType().GetProperty(p.Name, BindingFlags.Public | BindingFlags.Instance);
                if (sp == null || !sp.CanRead || sp.PropertyType != p.PropertyType) continue;
                try { p.SetValue(this, sp.GetValue(st, null), null); } catch (TargetInvocationException) { }
            }
        }

        /// <summary>The text as shown: the override with "&lt;&gt;" replaced, or the rounded measurement.</summary>
        internal string Shown()
        {
            double v = Measurement * dimlfac; if (dimrnd > 0) v = Math.Round(v / dimrnd) * dimrnd;
            string m = Math.Round(v, Math.Max(0, Math.Min(8, dimdec))).ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);
            return text.Length == 0 ? m : text.Replace("<>", m);
        }
        protected abstract IEnumerable<Point3d> DefPoints();
        protected abstract void TransformPoints(Matrix3d m);
        /// <summary>
        /// The box here holds only the definition points and an unrotated text box sized by the
        /// fixed character width. Arrowheads, extension-line overshoot and TextRotation add nothing
        /// to it. AutoCAD instead measures the dimension as drawn.
        /// </summary>
        public override Extents3d GeometricExtents
        {
            get
            {
                var e = new Extents3d(); foreach (var p in DefPoints()) e.AddPoint(p);
                double h = dimtxt * dimscale, w = TextMetrics.Width(Shown(), h, 1);
                e.AddPoint(new Point3d(textPos.X - w / 2, textPos.Y - h / 2, textPos.Z)); e.AddPoint(new Point3d(textPos.X + w / 2, textPos.Y + h / 2, textPos.Z));
                return e;
            }
        }
        public override void TransformBy(Matrix3d m)
        {
            AssertWriteEnabled(); double ang, k; bool mir; EntGeo.Decompose(m, out ang, out k, out mir);
            TransformPoints(m); textPos = textPos.TransformBy(m); textRotation += ang;
        }
        internal override string Describe() { return "measurement " + EntGeo.N(Measurement) + " text \"" + Shown() + "\" style " + DimensionStyleName; }
    }

    public class RotatedDimension : Dimension
    {
        Point3d x1, x2, dimLine; double rotation;
        public RotatedDimension() { }
        public RotatedDimension(double rotation, Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimensionText, ObjectId dimensionStyle)
        {
            this.rotation = rotation; x1 = xLine1Point; x2 = xLine2Point; dimLine = dimLinePoint;
            DimensionStyle = dimensionStyle; DimensionText = dimensionText;
            TextPosition = Mid();
        }
        public double Rotation { get { return rotation; } set { AssertWriteEnabled(); rotation = value; } }
        public Point3d XLine1Point { get { return x1; } set { AssertWriteEnabled(); x1 = value; } }
        public Point3d XLine2Point { get { return x2; } set { AssertWriteEnabled(); x2 = value; } }
        public Point3d DimLinePoint { get { return dimLine; } set { AssertWriteEnabled(); dimLine = value; } }
        /// <summary>Distance between the extension lines along the rotation direction.</summary>
        public override double Measurement { get { return Math.Abs((x2 - x1).DotProduct(new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0))); } }
        Point3d Foot(Point3d p)
        {   // p projected onto the dimension line (through dimLine, along the rotation)
            var d = new Vector3d(Math.Cos(rotation), Math.Sin(rotation), 0); return dimLine + d * (p - dimLine).DotProduct(d);
        }
        Point3d Mid() { Point3d a = Foot(x1), b = Foot(x2); return new Point3d((a.X + b.X) / 2, (a.Y + b.Y) / 2, (a.Z + b.Z) / 2); }
        protected override IEnumerable<Point3d> DefPoints() { return new[] { x1, x2, Foot(x1), Foot(x2) }; }
        protected override void TransformPoints(Matrix3d m)
        {
            double ang, k; bool mir; EntGeo.Decompose(m, out ang, out k, out mir);
            x1 = x1.TransformBy(m); x2 = x2.TransformBy(m); dimLine = dimLine.TransformBy(m); rotation += ang;
        }
    }

    public class AlignedDimension : Dimension
    {
        Point3d x1, x2, dimLine;
        public AlignedDimension() { }
        public AlignedDimension(Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimensionText, ObjectId dimensionStyle)
        {
            x1 = xLine1Point; x2 = xLine2Point; dimLine = dimLinePoint; DimensionStyle = dimensionStyle; DimensionText = dimensionText;
            var o = Offset(); TextPosition = new Point3d((x1.X + x2.X) / 2 + o.X, (x1.Y + x2.Y) / 2 + o.Y, x1.Z);
        }
        public Point3d XLine1Point { get { return x1; } set { AssertWriteEnabled(); x1 = value; } }
        public Point3d XLine2Point { get { return x2; } set { AssertWriteEnabled(); x2 = value; } }
        public Point3d DimLinePoint { get { return dimLine; } set { AssertWriteEnabled(); dimLine = value; } }
        public override double Measurement { get { return x1.DistanceTo(x2); } }
        Vector3d Offset()
        {   // from the measured points out to the dimension line, square to them
            var d = (x2 - x1).GetNormal(); var n = new Vector3d(-d.Y, d.X, 0); return n * (dimLine - x1).DotProduct(n);
        }
        protected override IEnumerable<Point3d> DefPoints() { var o = Offset(); return new[] { x1, x2, x1 + o, x2 + o }; }
        protected override void TransformPoints(Matrix3d m) { x1 = x1.TransformBy(m); x2 = x2.TransformBy(m); dimLine = dimLine.TransformBy(m); }
    }

    /// <summary>2-D solid fill of three or four corners (AutoCAD's order: 1, 2, 4, 3 round the outline).</summary>
    public class Solid : Entity
    {
        Point3d p0, p1, p2, p3;
        public Solid() { }
        public Solid(Point3d pt1, Point3d pt2, Point3d pt3) : this(pt1, pt2, pt3, pt3) { }
        public Solid(Point3d pt1, Point3d pt2, Point3d pt3, Point3d pt4) { p0 = pt1; p1 = pt2; p2 = pt3; p3 = pt4; }
        public Point3d GetPointAt(short index)
        {
            switch (index) { case 0: return p0; case 1: return p1; case 2: return p2; case 3: return p3; }
            throw new ArgumentOutOfRangeException("index", "eInvalidIndex");
        }
        public void SetPointAt(short index, Point3d value)
        {
            AssertWriteEnabled();
            switch (index) { case 0: p0 = value; return; case 1: p1 = value; return; case 2: p2 = value; return; case 3: p3 = value; return; }
            throw new ArgumentOutOfRangeException("index", "eInvalidIndex");
        }
        public override Extents3d GeometricExtents { get { var e = new Extents3d(p0, p0); e.AddPoint(p1); e.AddPoint(p2); e.AddPoint(p3); return e; } }
        public override void TransformBy(Matrix3d m) { AssertWriteEnabled(); p0 = p0.TransformBy(m); p1 = p1.TransformBy(m); p2 = p2.TransformBy(m); p3 = p3.TransformBy(m); }
        internal override string Describe() { return EntGeo.P(p0) + " " + EntGeo.P(p1) + " " + EntGeo.P(p2) + " " + EntGeo.P(p3); }
    }

    /// <summary>A masking area given by its boundary polygon.</summary>
    public class Wipeout : Entity
    {
        List<Point2d> boundary = new List<Point2d>(); Vector3d normal = Vector3d.ZAxis; bool frame = true;
        public Wipeout() { }
        public void SetFrom(Point2dCollection points, Vector3d normal)
        {
            AssertWriteEnabled(); boundary = new List<Point2d>(points); this.normal = normal;
            if (boundary.Count < 3) throw new ArgumentException("eInvalidInput: a wipeout needs three points");
        }
        public Point2dCollection GetVertices() { return new Point2dCollection(boundary.ToArray()); }
        public bool ImageFrameVisible { get { return frame; } set { AssertWriteEnabled(); frame = value; } }
        public override Extents3d GeometricExtents
        {
            // Boundary points are taken at Z 0, and the stored normal is used neither here nor in
            // TransformBy. So a wipeout off the XY plane is not placed as AutoCAD places it.
            get { var e = new Extents3d(); foreach (var p in boundary) e.AddPoint(new Point3d(p.X, p.Y, 0)); if (e.IsEmpty) throw EntGeo.Invalid("empty wipeout"); return e; }
        }
        public override void TransformBy(Matrix3d m)
        {
            AssertWriteEnabled();
            for (int i = 0; i < boundary.Count; i++) { var p = new Point3d(boundary[i].X, boundary[i].Y, 0).TransformBy(m); boundary[i] = new Point2d(p.X, p.Y); }
        }
        internal override string Describe()
        {
            var pts = new List<Point2d>(boundary); if (pts.Count > 1 && pts[0] == pts[pts.Count - 1]) pts.RemoveAt(pts.Count - 1);
            double a = 0; for (int i = 0; i < pts.Count; i++) { var p = pts[i]; var q = pts[(i + 1) % pts.Count]; a += p.X * q.Y - q.X * p.Y; }
            return pts.Count + " corners, area " + EntGeo.N(Math.Abs(a) / 2);
        }
    }

    /// <summary>A layout viewport: stored view state. Number is 1 for the layout's own paper viewport (set by the layout code),
    /// -1 for a viewport that is off, else 2, 3 ... in the order of the layout's viewports.</summary>
    public class Viewport : Entity
    {
        Point3d center; double width, height, customScale = 1, twist; Point2d viewCenter; Vector3d viewDir = Vector3d.ZAxis; Point3d viewTarget;
        bool on, locked; internal int number; List<ObjectId> frozen = new List<ObjectId>();

        public Viewport() { }
        public Point3d CenterPoint { get { return center; } set { AssertWriteEnabled(); center = value; } }
        public double Width { get { return width; } set { AssertWriteEnabled(); width = value; } }
        public double Height { get { return height; } set { AssertWriteEnabled(); height = value; } }
        public Point2d ViewCenter { get { return viewCenter; } set { AssertWriteEnabled(); viewCenter = value; } }
        public Vector3d ViewDirection { get { return viewDir; } set { AssertWriteEnabled(); viewDir = value; } }
        public Point3d ViewTarget { get { return viewTarget; } set { AssertWriteEnabled(); viewTarget = value; } }
        public double TwistAngle { get { return twist; } set { AssertWriteEnabled(); twist = value; } }
        /// <summary>Paper units per model unit.</summary>
        public double CustomScale { get { return customScale; } set { AssertWriteEnabled(); if (!(value > 0)) throw new ArgumentException("eInvalidInput"); customScale = value; } }
        /// <summary>Model height shown (Height / CustomScale).</summary>
        public double ViewHeight { get { return height / customScale; } set { AssertWriteEnabled(); if (value > 0) customScale = height / value; } }
        public bool On { get { return on; } set { AssertWriteEnabled(); on = value; } }
        public bool Locked { get { return locked; } set { AssertWriteEnabled(); locked = value; } }
        public int Number
        {
            get
            {
                if (number != 0) return number;
                if (!on || IsErased) return -1;
                var owner = OwnerId.Obj as IEnumerable; if (owner == null) return -1;
                int n = 2;
                foreach (ObjectId id in owner)
                {
                    if (id == ObjectId) return n;
                    var v = id.Obj as Viewport; if (v != null && !v.IsErased && v.on && v.number == 0) n++;
                }
                return -1;
            }
        }

        public void FreezeLayersInViewport(IEnumerator layerIds)
        { AssertWriteEnabled(); while (layerIds.MoveNext()) { var id = (ObjectId)layerIds.Current; if (!frozen.Contains(id)) frozen.Add(id); } }
        public void ThawLayersInViewport(IEnumerator layerIds)
        { AssertWriteEnabled(); while (layerIds.MoveNext()) frozen.Remove((ObjectId)layerIds.Current); }
        public bool IsLayerFrozenInViewport(ObjectId layerId) { return frozen.Contains(layerId); }

        public override Extents3d GeometricExtents
        { get { return new Extents3d(new Point3d(center.X - width / 2, center.Y - height / 2, center.Z), new Point3d(center.X + width / 2, center.Y + height / 2, center.Z)); } }
        public override void TransformBy(Matrix3d m)
        {
            AssertWriteEnabled(); double ang, k; bool mir; EntGeo.Decompose(m, out ang, out k, out mir);
            center = center.TransformBy(m); width *= k; height *= k; customScale *= k;
        }
        internal override string Describe()
        {
            return "#" + Number + " center " + EntGeo.P(center) + " size " + EntGeo.N(width) + "x" + EntGeo.N(height) + " view " + EntGeo.P(viewCenter)
                + " scale " + EntGeo.N(customScale) + (on ? " on" : " off") + (locked ? " locked" : "");
        }
    }

    /// <summary>An embedded OLE object; the plug-in only tells it apart by type.</summary>
    public class Ole2Frame : Entity
    {
        /// <summary>
        /// Nothing beyond the Entity base is kept here: no OLE data, position or size, which
        /// AutoCAD's class carries.
        /// </summary>
        public Ole2Frame() { }
    }
}
