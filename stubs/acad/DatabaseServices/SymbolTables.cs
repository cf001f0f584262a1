// Part of the plain stand-in for AutoCAD's API: symbol tables and their records (names case-insensitive).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public abstract class SymbolTable : DBObject, IEnumerable
    {
        internal List<ObjectId> recs = new List<ObjectId>();

        /// <summary>The id of the record with this name that is not erased, or Null.</summary>
        internal ObjectId Lookup(string name)
        {
            if (name == null) return ObjectId.Null;
            foreach (var id in recs)
            {
                var r = id.Obj as SymbolTableRecord;
                if (r != null && !r.erased && string.Equals(r.name, name, StringComparison.OrdinalIgnoreCase)) return id;
            }
            return ObjectId.Null;
        }
        public ObjectId this[string key]
        {
            get { var id = Lookup(key); if (id.IsNull) throw new KeyNotFoundException("eKeyNotFound: " + key); return id; }
        }
        public bool Has(string key) { return !Lookup(key).IsNull; }
        public bool Has(ObjectId id) { return recs.Contains(id) && !id.IsErased; }

        public ObjectId Add(SymbolTableRecord value)
        {
            if (value == null) throw new ArgumentNullException("value");
            if (value.stub != null) throw new InvalidOperationException("eAlreadyInDb");
            if (stub == null) throw new InvalidOperationException("eNoDatabase");
            SymbolTableRecord.Validate(value.name, value is BlockTableRecord);
            if (Has(value.name)) throw new ArgumentException("eDuplicateRecordName: " + value.name);
            AssertWriteEnabled();
            OnAdd(value);
            var id = stub.Db.AddObject(value, ObjectId);
            recs.Add(id);
            return id;
        }
        internal virtual void OnAdd(SymbolTableRecord r) { }
        internal override void Adopt(DBObject child) { recs.Add(child.ObjectId); }
        internal override void Unlink(ObjectId id) { recs.Remove(id); }

        public IEnumerator<ObjectId> GetEnumerator() { return recs.Where(id => !id.IsErased).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        internal string name = "";
        public string Name
        {
            get { return name; }
            set
            {
                var t = ownerId.Obj as SymbolTable;
                if (t != null && !string.Equals(value, name, StringComparison.OrdinalIgnoreCase) && t.Has(value))
                    throw new ArgumentException("eDuplicateRecordName: " + value);
                if (t != null) Validate(value, this is BlockTableRecord);
                AssertWriteEnabled();
                name = value;
            }
        }
        /// <summary>AutoCAD's rule: not empty, none of &lt; &gt; / \ " : ; ? * | , = ` (a block name may start with *).</summary>
        internal static void Validate(string n, bool block)
        {
            if (string.IsNullOrEmpty(n) || n.Substring(block && n[0] == '*' ? 1 : 0).IndexOfAny("<>/\\\":;?*|,=`".ToCharArray()) >= 0)
                throw new ArgumentException("eInvalidSymbolTableName: " + n);
        }
        /// <summary>A record of an attached external reference ("xref|name").</summary>
        public bool IsDependent { get { return name.IndexOf('|') > 0; } }
        /// <summary>
        /// Always true in this stub, whereas AutoCAD reports for each record whether a dependent
        /// record's external reference is resolved.
        /// </summary>
        public bool IsResolved { get { return true; } }
    }

    public sealed class BlockTable : SymbolTable { }
    public sealed class LayerTable : SymbolTable
    {
        internal override void OnAdd(SymbolTableRecord r)
        {
            var l = (LayerTableRecord)r;
            if (l.linetypeId.IsNull && stub != null) l.linetypeId = SymbolUtilityServices.GetLinetypeContinuousId(stub.Db);
        }
    }
    public sealed class LinetypeTable : SymbolTable { }
    public sealed class TextStyleTable : SymbolTable { }
    public sealed class DimStyleTable : SymbolTable { }
    public sealed class RegAppTable : SymbolTable { }
    /// <summary>
    /// ViewTable is internal in this stub, whereas AutoCAD's ViewTable class is public.
    /// </summary>
    sealed class ViewTable : SymbolTable { }

    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public static readonly string ModelSpace = "*Model_Space";
        public static readonly string PaperSpace = "*Paper_Space";

        internal List<ObjectId> ents = new List<ObjectId>();
        internal Point3d origin;
        internal string pathName = "";
        internal ObjectId layoutId;

        public ObjectId AppendEntity(Entity entity)
        {
            if (entity == null) throw new ArgumentNullException("entity");
            if (entity.stub != null) throw new InvalidOperationException("eAlreadyInDb");
            if (stub == null) throw new InvalidOperationException("eNoDatabase");
            AssertWriteEnabled();
            var id = stub.Db.AddObject(entity, ObjectId);
            ents.Add(id);
            return id;
        }
        internal override void Adopt(DBObject child) { ents.Add(child.ObjectId); }
        internal override void Unlink(ObjectId id) { ents.Remove(id); }
        /// <summary>The ids of the entities not erased, in the order they were appended.</summary>
        public IEnumerator<ObjectId> GetEnumerator() { return ents.Where(id => !id.IsErased).ToList().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public Point3d Origin { get { return origin; } set { AssertWriteEnabled(); origin = value; } }
        /// <summary>
        /// PathName has no setter in this stub, whereas AutoCAD lets code repath an external
        /// reference block by setting it; here pathName changes only through internal code.
        /// </summary>
        public string PathName { get { return pathName; } }
        public bool IsFromExternalReference { get { return !string.IsNullOrEmpty(pathName); } }
        public bool IsLayout
        {
            get { return !layoutId.IsNull || name.StartsWith(ModelSpace, StringComparison.OrdinalIgnoreCase) || name.StartsWith(PaperSpace, StringComparison.OrdinalIgnoreCase); }
        }
        public bool IsAnonymous { get { return name.StartsWith("*") && !IsLayout; } }
        /// <summary>The stand-in makes no dynamic blocks (their parameters need AutoCAD's block editor).</summary>
        public bool IsDynamicBlock { get { return false; } }

        /// <summary>The anonymous representations of this dynamic block: none, as the stand-in makes no dynamic blocks.</summary>
        public ObjectIdCollection GetAnonymousBlockIds() { return new ObjectIdCollection(); }

        /// <summary>The block references (not erased) that insert this block; with directOnly false also the
        /// references to the blocks that hold those references, and so on.</summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            var o = new ObjectIdCollection();
            if (stub == null) return o;
            // forceValidity is ignored in this stub: each call scans every non-erased INSERT
            // entity in the drawing, whatever that flag says.
            var inserts = stub.Db.Objects().OfType<Entity>()
                .Where(e => e.GetRXClass().DxfName == "INSERT" && !e.IsEffectivelyErased).ToList();
            var refs = inserts.ToDictionary(e => e, e => ObjState.Ids(e));
            var todo = new Queue<ObjectId>(); var seen = new HashSet<ObjectId>();
            todo.Enqueue(ObjectId);
            while (todo.Count > 0)
            {
                var b = todo.Dequeue();
                foreach (var e in inserts)
                {
                    if (!refs[e].Contains(b) || !seen.Add(e.ObjectId)) continue;
                    o.Add(e.ObjectId);
                    if (!directOnly && !e.ownerId.IsNull) todo.Enqueue(e.ownerId);
                }
            }
            return o;
        }

        /// <summary>The block's draw order table (extension dictionary entry ACAD_SORTENTS), made when missing.</summary>
        public ObjectId DrawOrderTableId
        {
            get
            {
                if (stub == null) throw new InvalidOperationException("eNoDatabase");
                if (ExtensionDictionary.IsNull) CreateExtensionDictionary();
                var xd = (DBDictionary)extDict.Obj;
                var id = xd.Lookup("ACAD_SORTENTS");
                if (!id.IsNull) return id;
                xd.AssertWriteEnabled();
                return xd.SetAt("ACAD_SORTENTS", new DrawOrderTable { blockId = ObjectId });
            }
        }
    }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        internal Color color = Color.FromColorIndex(ColorMethod.ByAci, 7);
        internal bool isOff, isFrozen, isLocked, isPlottable = true;
        internal LineWeight lineWeight = LineWeight.ByLineWeightDefault;
        internal ObjectId linetypeId;
        internal Transparency transparency = new Transparency((byte)255);

        public Color Color { get { return color; } set { AssertWriteEnabled(); color = value; } }
        public bool IsOff { get { return isOff; } set { AssertWriteEnabled(); isOff = value; } }
        public bool IsFrozen { get { return isFrozen; } set { AssertWriteEnabled(); isFrozen = value; } }
        public bool IsLocked { get { return isLocked; } set { AssertWriteEnabled(); isLocked = value; } }
        public bool IsPlottable { get { return isPlottable; } set { AssertWriteEnabled(); isPlottable = value; } }
        public LineWeight LineWeight { get { return lineWeight; } set { AssertWriteEnabled(); lineWeight = value; } }
        public ObjectId LinetypeObjectId { get { return linetypeId; } set { AssertWriteEnabled(); linetypeId = value; } }
        public Transparency Transparency { get { return transparency; } set { AssertWriteEnabled(); transparency = value; } }
    }

    public sealed class LinetypeTableRecord : SymbolTableRecord
    {
        internal string asciiDescription = "";
        internal List<double> dashes = new List<double>();
        /// <summary>
        /// AutoCAD's AsciiDescription is public and its setter needs the record open for write;
        /// this one is internal and its setter skips AssertWriteEnabled.
        /// </summary>
        internal string AsciiDescription { get { return asciiDescription; } set { asciiDescription = value; } }
        /// <summary>
        /// Derived here as the sum of the absolute dash lengths (dashes 0.5 and -0.25 give 0.75)
        /// and read-only, whereas AutoCAD's PatternLength is a public property with a setter.
        /// </summary>
        internal double PatternLength { get { return dashes.Sum(d => Math.Abs(d)); } }
    }

    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        internal string fileName = "";
        internal FontDescriptor font;
        internal double xScale = 1, obliquingAngle;
        internal bool isVertical;

        public string FileName { get { return fileName; } set { AssertWriteEnabled(); fileName = value ?? ""; } }
        public FontDescriptor Font { get { return font; } set { AssertWriteEnabled(); font = value; } }
        public double XScale { get { return xScale; } set { AssertWriteEnabled(); xScale = value; } }
        public double ObliquingAngle { get { return obliquingAngle; } set { AssertWriteEnabled(); obliquingAngle = value; } }
        /// <summary>A style of shape definitions (not a text font).</summary>
        public bool IsShapeFile { get { return false; } }
        public bool IsVertical { get { return isVertical; } }
    }

    /// <summary>Dimension variables (of a dimension style, and the drawing's current ones). Defaults are AutoCAD's
    /// imperial Standard; Iso() gives ISO-25's.</summary>
    sealed class DimVars
    {
        internal int dimadec, dimatfit = 3, dimdec = 4, dimlunit = 2, dimtad, dimtmove, dimzin;
        internal double dimasz = 0.18, dimdle, dimexe = 0.18, dimexo = 0.0625, dimgap = 0.09, dimlfac = 1, dimrnd, dimscale = 1, dimtsz, dimtxt = 0.18;
        internal bool dimsah, dimtih = true, dimtoh = true;
        internal ObjectId dimblk, dimtxsty;
        internal Color dimclrd = Color.FromColorIndex(ColorMethod.ByBlock, 0), dimclre = Color.FromColorIndex(ColorMethod.ByBlock, 0), dimclrt = Color.FromColorIndex(ColorMethod.ByBlock, 0);
        internal LineWeight dimlwd = LineWeight.ByBlock, dimlwe = LineWeight.ByBlock;
        internal void Iso() { dimasz = 2.5; dimdec = 2; dimexe = 1.25; dimexo = 0.625; dimgap = 0.625; dimtxt = 2.5; dimtad = 1; dimtih = false; dimtoh = false; dimzin = 8; }
        internal object Copy() { return MemberwiseClone(); }
    }

    public sealed class DimStyleTableRecord : SymbolTableRecord
    {
        internal DimVars dim = new DimVars();
        void W() { AssertWriteEnabled(); }
        public int Dimadec { get { return dim.dimadec; } set { W(); dim.dimadec = value; } }
        public int Dimatfit { get { return dim.dimatfit; } set { W(); dim.dimatfit = value; } }
        public int Dimdec { get { return dim.dimdec; } set { W(); dim.dimdec = value; } }
        public int Dimlunit { get { return dim.dimlunit; } set { W(); dim.dimlunit = value; } }
        public int Dimtad { get { return dim.dimtad; } set { W(); dim.dimtad = value; } }
        public int Dimtmove { get { return dim.dimtmove; } set { W(); dim.dimtmove = value; } }
        public int Dimzin { get { return dim.dimzin; } set { W(); dim.dimzin = value; } }
        public double Dimasz { get { return dim.dimasz; } set { W(); dim.dimasz = value; } }
        public double Dimdle { get { return dim.dimdle; } set { W(); dim.dimdle = value; } }
        public double Dimexe { get { return dim.dimexe; } set { W(); dim.dimexe = value; } }
        public double Dimexo { get { return dim.dimexo; } set { W(); dim.dimexo = value; } }
        public double Dimgap { get { return dim.dimgap; } set { W(); dim.dimgap = value; } }
        public double Dimlfac { get { return dim.dimlfac; } set { W(); dim.dimlfac = value; } }
        public double Dimscale { get { return dim.dimscale; } set { W(); dim.dimscale = value; } }
        public double Dimtsz { get { return dim.dimtsz; } set { W(); dim.dimtsz = value; } }
        public double Dimtxt { get { return dim.dimtxt; } set { W(); dim.dimtxt = value; } }
        public bool Dimsah { get { return dim.dimsah; } set { W(); dim.dimsah = value; } }
        public bool Dimtih { get { return dim.dimtih; } set { W(); dim.dimtih = value; } }
        public bool Dimtoh { get { return dim.dimtoh; } set { W(); dim.dimtoh = value; } }
        public ObjectId Dimblk { get { return dim.dimblk; } set { W(); dim.dimblk = value; } }
        public ObjectId Dimtxsty { get { return dim.dimtxsty; } set { W(); dim.dimtxsty = value; } }
        public Color Dimclrd { get { return dim.dimclrd; } set { W(); dim.dimclrd = value; } }
        public Color Dimclre { get { return dim.dimclre; } set { W(); dim.dimclre = value; } }
        public Color Dimclrt { get { return dim.dimclrt; } set { W(); dim.dimclrt = value; } }
        public LineWeight Dimlwd { get { return dim.dimlwd; } set { W(); dim.dimlwd = value; } }
        public LineWeight Dimlwe { get { return dim.dimlwe; } set { W(); dim.dimlwe = value; } }
    }

    public sealed class RegAppTableRecord : SymbolTableRecord { }

    public abstract class AbstractViewTableRecord : SymbolTableRecord
    {
        internal Point2d centerPoint; internal double height = 1, width = 1;
        public Point2d CenterPoint { get { return centerPoint; } set { AssertWriteEnabled(); centerPoint = value; } }
        public double Height { get { return height; } set { AssertWriteEnabled(); height = value; } }
        public double Width { get { return width; } set { AssertWriteEnabled(); width = value; } }
    }
    public sealed class ViewTableRecord : AbstractViewTableRecord { }
}
