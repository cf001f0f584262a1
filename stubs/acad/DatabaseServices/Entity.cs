// Part of the plain stand-in for AutoCAD's API: Entity, the base of every drawable object (display properties).
using System;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum LineWeight
    {
        ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1, LineWeight000 = 0, LineWeight005 = 5, LineWeight009 = 9,
        LineWeight013 = 13, LineWeight015 = 15, LineWeight018 = 18, LineWeight020 = 20, LineWeight025 = 25,
        LineWeight030 = 30, LineWeight035 = 35, LineWeight040 = 40, LineWeight050 = 50, LineWeight053 = 53,
        LineWeight060 = 60, LineWeight070 = 70, LineWeight080 = 80, LineWeight090 = 90, LineWeight100 = 100,
        LineWeight106 = 106, LineWeight120 = 120, LineWeight140 = 140, LineWeight158 = 158, LineWeight200 = 200,
        LineWeight211 = 211
    }

    /// <summary>Layer and linetype are kept as the record's id plus its name: a name set while no drawing is known is
    /// looked up again when the entity is appended.</summary>
    public abstract class Entity : DBObject
    {
        internal ObjectId layerId; internal string layerName = "0";
        internal ObjectId linetypeId; internal string linetypeName = "ByLayer";
        internal Color color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        internal LineWeight lineWeight = LineWeight.ByLayer;
        internal double linetypeScale = 1.0;
        internal Transparency transparency = new Transparency(TransparencyMethod.ByLayer);
        internal bool visible = true;

        Database Db { get { return Database ?? layerId.Database ?? linetypeId.Database ?? HostApplicationServices.WorkingDatabase; } }
        static string NameOf(ObjectId id) { var r = id.Obj as SymbolTableRecord; return r == null ? null : r.Name; }
        static ObjectId Find(Database db, Func<Database, ObjectId> table, string name)
        {
            var t = db == null ? null : table(db).Obj as SymbolTable;
            return t == null ? ObjectId.Null : t.Lookup(name);
        }
        /// <summary>As AutoCAD: the record must exist in the entity's drawing (or, for an entity not in a drawing yet,
        /// the drawing its current layer belongs to, else the working drawing).</summary>
        ObjectId Need(Func<Database, ObjectId> table, string name, string what)
        {
            Database db = Db;
            var id = Find(db, table, name);
            if (id.IsNull && db != null && table(db).Obj != null) throw new ArgumentException("eKeyNotFound: " + what + " " + name);
            return id;
        }
        /// <summary>Called when the entity goes into drawing db: names not yet bound to a record of db are looked up.</summary>
        internal void Bind(Database db)
        {
            if (layerId.Database != db) layerId = Find(db, d => d.LayerTableId, layerName);
            if (linetypeId.Database != db) linetypeId = Find(db, d => d.LinetypeTableId, linetypeName);
        }

        public string Layer
        {
            get { return NameOf(layerId) ?? layerName; }
            set { var id = Need(d => d.LayerTableId, value, "layer"); AssertWriteEnabled(); layerName = value; layerId = id; }
        }
        public ObjectId LayerId
        {
            get { return layerId; }
            set { AssertWriteEnabled(); layerId = value; layerName = NameOf(value) ?? layerName; }
        }
        public string Linetype
        {
            get { return NameOf(linetypeId) ?? linetypeName; }
            set { var id = Need(d => d.LinetypeTableId, value, "linetype"); AssertWriteEnabled(); linetypeName = value; linetypeId = id; }
        }
        public ObjectId LinetypeId
        {
            get { return linetypeId; }
            set { AssertWriteEnabled(); linetypeId = value; linetypeName = NameOf(value) ?? linetypeName; }
        }
        public Color Color
        {
            get { return color; }
            set { AssertWriteEnabled(); color = value ?? Color.FromColorIndex(ColorMethod.ByLayer, 256); }
        }
        public int ColorIndex
        {
            get { return color.ColorIndex; }
            set { AssertWriteEnabled(); color = Color.FromColorIndex(ColorMethod.ByAci, (short)value); }
        }
        public LineWeight LineWeight { get { return lineWeight; } set { AssertWriteEnabled(); lineWeight = value; } }
        public double LinetypeScale { get { return linetypeScale; } set { AssertWriteEnabled(); linetypeScale = value; } }
        public Transparency Transparency { get { return transparency; } set { AssertWriteEnabled(); transparency = value; } }
        public bool Visible { get { return visible; } set { AssertWriteEnabled(); visible = value; } }

        /// <summary>Current layer, linetype, colour ByLayer... of db, as AutoCAD gives a new entity.</summary>
        public void SetDatabaseDefaults(Database db)
        {
            AssertWriteEnabled();
            if (db == null) return;
            layerId = db.Clayer; layerName = NameOf(layerId) ?? "0";
            linetypeId = db.Celtype; linetypeName = NameOf(linetypeId) ?? "ByLayer";
            color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            lineWeight = LineWeight.ByLayer; linetypeScale = db.Celtscale;
            transparency = new Transparency(TransparencyMethod.ByLayer);
        }

        public virtual Extents3d GeometricExtents { get { throw new InvalidOperationException("eInvalidExtents: " + GetType().Name + " has no extents"); } }
        public virtual void TransformBy(Matrix3d transform) { throw new InvalidOperationException("eNotApplicable: " + GetType().Name + ".TransformBy"); }
        public virtual void Explode(DBObjectCollection entitySet) { throw new InvalidOperationException("eNotApplicable: " + GetType().Name + ".Explode"); }
        public void RecordGraphicsModified(bool setModified) { if (setModified) AssertWriteEnabled(); }

        /// <summary>The entity's main geometry or text for the command line's LIST (handle, type and layer are printed by LIST).</summary>
        internal virtual string Describe() { return ""; }
    }
}
