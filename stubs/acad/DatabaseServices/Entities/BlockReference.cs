// Part of the plain stand-in for AutoCAD's API: block references (insert transform, extents, explode, attributes,
// dynamic-block properties kept as stored values: a stand-in cannot change a block's geometry from them).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>A stored dynamic-block property: value and default as typed values (1040 real, 1070 short, 1071 long, 1000 text).</summary>
    sealed class DynProp
    {
        public string Name = ""; public TypedValue Value, Default; public bool ReadOnly; public List<TypedValue> Allowed = new List<TypedValue>();
    }

    public class BlockReference : Entity
    {
        ObjectId btr, dynBtr; Point3d position; double rotation; Scale3d scale = new Scale3d(1); Vector3d normal = Vector3d.ZAxis;
        List<ObjectId> atts = new List<ObjectId>();
        List<DynProp> dyn = new List<DynProp>();

        public BlockReference(Point3d position, ObjectId blockTableRecord) { this.position = position; btr = blockTableRecord; }
        internal BlockReference() { }

        public ObjectId BlockTableRecord { get { return btr; } set { AssertWriteEnabled(); btr = value; } }
        public Point3d Position { get { return position; } set { AssertWriteEnabled(); position = value; } }
        public double Rotation { get { return rotation; } set { AssertWriteEnabled(); rotation = value; } }
        public Scale3d ScaleFactors { get { return scale; } set { AssertWriteEnabled(); scale = value; } }
        public Vector3d Normal { get { return normal; } set { AssertWriteEnabled(); normal = value; } }
        public string Name { get { var r = btr.Obj as BlockTableRecord; return r == null ? "" : r.Name; } }
        public AttributeCollection AttributeCollection { get { return new AttributeCollection(this); } }
        internal List<ObjectId> Attributes { get { return atts; } }
        internal List<DynProp> DynProps { get { return dyn; } }

        /// <summary>Definition → world: move the definition's Origin to 0, scale, turn about Z, move to Position.</summary>
        public Matrix3d BlockTransform
        {
            get
            {
                // Only Position, Rotation about the world Z axis, ScaleFactors and the
                // definition's Origin enter this matrix. Normal is left out here, while AutoCAD's
                // BlockTransform also carries the reference's normal, so a reference with a tilted
                // normal is placed as if it lay in the world XY plane.
                var r = btr.Obj as BlockTableRecord; var o = r == null ? Point3d.Origin : r.Origin;
                var s = new Matrix3d(new double[] { scale.X, 0, 0, 0, 0, scale.Y, 0, 0, 0, 0, scale.Z, 0, 0, 0, 0, 1 });
                return Matrix3d.Displacement(position.GetAsVector()) * Matrix3d.Rotation(rotation, Vector3d.ZAxis, Point3d.Origin) * s
                    * Matrix3d.Displacement(Point3d.Origin - o);
            }
        }

        // ---- dynamic blocks ----
        /// <summary>The dynamic block this reference shows (its anonymous representation's source), else its own block.</summary>
        public ObjectId DynamicBlockTableRecord { get { return dynBtr.IsNull ? btr : dynBtr; } }
        public bool IsDynamicBlock
        {
            get { var r = DynamicBlockTableRecord.Obj as BlockTableRecord; return dyn.Count > 0 || (r != null && r.IsDynamicBlock); }
        }
        public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection { get { return new DynamicBlockReferencePropertyCollection(this); } }
        /// <summary>Puts every dynamic property back to its default value.</summary>
        public void ResetBlock() { AssertWriteEnabled(); foreach (var p in dyn) p.Value = p.Default; }

        // ---- geometry ----
        IEnumerable<Entity> Definition()
        {
            var r = btr.Obj as BlockTableRecord; if (r == null) yield break;
            foreach (ObjectId id in r) { var e = id.Obj as Entity; if (e != null && !e.IsErased) yield return e; }
        }
        /// <summary>Box of this reference drawn under outer (recursion through nested references).</summary>
        internal void AddBox(ref Extents3d box, Matrix3d outer, int depth)
        {
            if (depth > 32) return;
            var m = outer * BlockTransform;
            foreach (var e in Definition())
            {
                if (e is AttributeDefinition && !((AttributeDefinition)e).Constant) continue;
                try
                {
                    var nb = e as BlockReference;
                    if (nb != null) { nb.AddBox(ref box, m, depth + 1); continue; }
                    var c = (Entity)e.Clone(); c.TransformBy(m); box.AddExtents(c.GeometricExtents);
                }
                catch (InvalidOperationException) { }
            }
            foreach (var id in atts)
            {
                var a = id.Obj as AttributeReference; if (a == null || a.IsErased || a.Invisible) continue;
                try { var c = (Entity)a.Clone(); c.TransformBy(outer); box.AddExtents(c.GeometricExtents); } catch (InvalidOperationException) { }
            }
        }
        public override Extents3d GeometricExtents
        {
            get
            {
                var box = new Extents3d(); AddBox(ref box, Matrix3d.Identity, 0);
                if (box.IsEmpty) throw EntGeo.Invalid("block reference without geometry");
                return box;
            }
        }
        /// <summary>
        /// Normal is never updated here, and the new rotation is read only from where the X axis
        /// lands in the XY plane. A transform that tilts the reference out of that plane therefore
        /// leaves Normal as it was in this stub, unlike AutoCAD, which turns the reference's normal
        /// with it.
        /// </summary>
        public override void TransformBy(Matrix3d m)
        {
            AssertWriteEnabled();
            var x = Rz(new Vector3d(scale.X, 0, 0), rotation).TransformBy(m);
            var y = Rz(new Vector3d(0, scale.Y, 0), rotation).TransformBy(m);
            var z = new Vector3d(0, 0, scale.Z).TransformBy(m);
            position = position.TransformBy(m);
            rotation = Arc.Norm(Math.Atan2(x.Y, x.X));
            double sy = x.X * y.Y - x.Y * y.X < 0 ? -y.Length : y.Length;
            scale = new Scale3d(x.Length, sy, z.Z < 0 ? -z.Length : z.Length);
            foreach (var id in atts) { var a = id.Obj as AttributeReference; if (a != null && !a.IsErased) a.TransformBy(m); }
        }
        static Vector3d Rz(Vector3d v, double a) { double c = Math.Cos(a), s = Math.Sin(a); return new Vector3d(v.X * c - v.Y * s, v.X * s + v.Y * c, v.Z); }
        /// <summary>Copies of the definition's entities moved by BlockTransform; nested references stay references.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            var m = BlockTransform;
            foreach (var e in Definition())
            {
                var c = (Entity)e.Clone();
                c.TransformBy(m);
                entitySet.Add(c);
            }
        }

        /// <summary>A copy outside the drawing has no attributes (they are the reference's own sub-objects).</summary>
        public override object Clone() { var c = (BlockReference)base.Clone(); c.atts = new List<ObjectId>(); return c; }

        internal override void Adopt(DBObject child)
        {
            var a = child as AttributeReference;
            if (a != null && !atts.Contains(a.ObjectId)) atts.Add(a.ObjectId);
        }
        internal override void Unlink(ObjectId id) { atts.Remove(id); }

        internal override string Describe()
        {
            var s = new StringBuilder();
            s.Append("block ").Append(Name).Append(" at ").Append(EntGeo.P(position)).Append(" rot ").Append(EntGeo.Deg(rotation))
             .Append(" scale ").Append(EntGeo.N(scale.X)).Append(",").Append(EntGeo.N(scale.Y)).Append(",").Append(EntGeo.N(scale.Z));
            foreach (var id in atts) { var a = id.Obj as AttributeReference; if (a != null && !a.IsErased) s.Append(" ").Append(a.Tag).Append("=").Append(a.TextString); }
            foreach (var p in dyn) s.Append(" ").Append(p.Name).Append(":").Append(Convert.ToString(p.Value.Value, System.Globalization.CultureInfo.InvariantCulture));
            return s.ToString();
        }
    }

    /// <summary>The ids of a block reference's attributes (live view).</summary>
    public sealed class AttributeCollection : RXObject, IEnumerable
    {
        readonly BlockReference br;
        internal AttributeCollection(BlockReference br) { this.br = br; }
        public int Count { get { return br.Attributes.Count; } }
        public ObjectId this[int index] { get { return br.Attributes[index]; } }
        public IEnumerator GetEnumerator() { return br.Attributes.ToArray().GetEnumerator(); }
        /// <summary>Puts the attribute into the reference's drawing, owned by the reference.</summary>
        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            var db = br.Database; if (db == null) throw new InvalidOperationException("eNoDatabase");
            br.AssertWriteEnabled();
            var id = db.AddObject(attribute, br.ObjectId);
            if (!br.Attributes.Contains(id)) br.Attributes.Add(id);
            return id;
        }
    }

    public sealed class DynamicBlockReferenceProperty : IDisposable
    {
        readonly BlockReference br; readonly DynProp p;
        internal DynamicBlockReferenceProperty(BlockReference br, DynProp p) { this.br = br; this.p = p; }
        public string PropertyName { get { return p.Name; } }
        public bool ReadOnly { get { return p.ReadOnly; } }
        public object Value
        {
            get { return p.Value.Value; }
            set
            {
                if (p.ReadOnly) throw new InvalidOperationException("eNotApplicable: " + p.Name + " is read-only");
                br.AssertWriteEnabled();
                object v = value;
                try { if (p.Value.Value != null && v != null && v.GetType() != p.Value.Value.GetType()) v = Convert.ChangeType(v, p.Value.Value.GetType(), System.Globalization.CultureInfo.InvariantCulture); }
                catch (System.Exception) { throw new ArgumentException("eInvalidInput: " + value); }
                p.Value = new TypedValue(p.Value.TypeCode, v);
            }
        }
        public object[] GetAllowedValues() { var o = new object[p.Allowed.Count]; for (int i = 0; i < o.Length; i++) o[i] = p.Allowed[i].Value; return o; }
        /// <summary>
        /// This is an empty body in this stub, while AutoCAD's property wraps a native object that
        /// Dispose releases.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class DynamicBlockReferencePropertyCollection : IEnumerable, IDisposable
    {
        readonly BlockReference br;
        internal DynamicBlockReferencePropertyCollection(BlockReference br) { this.br = br; }
        public int Count { get { return br.DynProps.Count; } }
        public DynamicBlockReferenceProperty this[int index] { get { return new DynamicBlockReferenceProperty(br, br.DynProps[index]); } }
        public IEnumerator GetEnumerator() { foreach (var p in br.DynProps.ToArray()) yield return new DynamicBlockReferenceProperty(br, p); }
        public void Dispose() { }
    }
}
