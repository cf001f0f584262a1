// Part of the plain stand-in for AutoCAD's API: the in-memory drawing (handles, default tables, header, events).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Only Current is defined here; AutoCAD's DwgVersion also names the older file versions.
    /// </summary>
    public enum DwgVersion { Current = 33 }
    /// <summary>
    /// Only this one mode is defined here; AutoCAD's FileOpenMode has several read and share modes.
    /// </summary>
    public enum FileOpenMode { OpenForReadAndAllShare = 3 }

    /// <summary>Header variables of a drawing (a plain class, saved with the drawing).</summary>
    sealed class DbHeader
    {
        internal ObjectId blockTable, layerTable, linetypeTable, textStyleTable, dimStyleTable, regAppTable, viewTable, nod, layoutDict;
        internal ObjectId clayer, celtype, textstyle, dimstyle;
        internal string currentLayout = "Model";
        internal double celtscale = 1;
        internal DimVars dim = new DimVars();
    }

    public sealed partial class Database : DisposableWrapper
    {
        readonly Dictionary<long, DbStub> stubs = new Dictionary<long, DbStub>();
        long handseed = 1;
        internal DbHeader H = new DbHeader();
        readonly TransactionManager tm;
        string filename = "";
        bool undoOff;

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            tm = new TransactionManager(this);
            if (buildDefaultDrawing) BuildDefault();
            // In this stub noDocument is ignored, and the first Database built becomes the working
            // drawing when none is set; AutoCAD's constructor does not set WorkingDatabase.
            if (HostApplicationServices.WorkingDatabase == null) HostApplicationServices.WorkingDatabase = this;
        }

        public TransactionManager TransactionManager { get { return tm; } }
        public string Filename { get { return filename; } internal set { filename = value ?? ""; } }
        public Handle Handseed { get { return new Handle(handseed); } }

        public ObjectId BlockTableId { get { return H.blockTable; } }
        public ObjectId LayerTableId { get { return H.layerTable; } }
        public ObjectId LinetypeTableId { get { return H.linetypeTable; } }
        public ObjectId TextStyleTableId { get { return H.textStyleTable; } }
        public ObjectId DimStyleTableId { get { return H.dimStyleTable; } }
        public ObjectId RegAppTableId { get { return H.regAppTable; } }
        internal ObjectId ViewTableId { get { return H.viewTable; } }
        public ObjectId NamedObjectsDictionaryId { get { return H.nod; } }
        public ObjectId LayoutDictionaryId { get { return H.layoutDict; } }

        public ObjectId Clayer { get { return H.clayer; } set { H.clayer = value; } }
        internal ObjectId Celtype { get { return H.celtype; } set { H.celtype = value; } }
        internal double Celtscale { get { return H.celtscale; } set { H.celtscale = value; } }
        public ObjectId Textstyle { get { return H.textstyle; } set { H.textstyle = value; } }
        public ObjectId Dimstyle { get { return H.dimstyle; } set { H.dimstyle = value; } }
        public double Dimscale { get { return H.dim.dimscale; } set { H.dim.dimscale = value; } }
        /// <summary>Copies a dimension style's values into the drawing's current dimension variables.</summary>
        public void SetDimstyleData(DimStyleTableRecord style) { H.dim = (DimVars)style.dim.Copy(); }

        /// <summary>The block of the current layout (model space unless a paper layout was made current).</summary>
        public ObjectId CurrentSpaceId
        {
            get
            {
                var ld = H.layoutDict.Obj as DBDictionary;
                ObjectId lid = ld == null ? ObjectId.Null : ld.Lookup(H.currentLayout);
                var lay = lid.Obj as Layout;
                // In this stub a current paper layout always gives its paper-space block. AutoCAD
                // gives model space while a floating viewport is active in that layout, and this
                // stub does not model that case.
                return lay != null && !lay.erased ? lay.BlockTableRecordId : SymbolUtilityServices.GetBlockModelSpaceId(this);
            }
        }

        // ---- extents ----
        Extents3d? ext;
        /// <summary>
        /// In this stub the extents are recomputed from the visible model-space entities on every
        /// read. AutoCAD returns the stored header values, which can lag behind edits until
        /// UpdateExt is called.
        /// </summary>
        public Point3d Extmin { get { var e = Ext(); return e.HasValue ? e.Value.MinPoint : new Point3d(1e20, 1e20, 1e20); } }
        public Point3d Extmax { get { var e = Ext(); return e.HasValue ? e.Value.MaxPoint : new Point3d(-1e20, -1e20, -1e20); } }
        /// <summary>Recomputes Extmin/Extmax from the model-space entities (also done whenever they are read).</summary>
        public void UpdateExt(bool bestFit) { Ext(); }
        Extents3d? Ext()
        {
            ext = null;
            var ms = SymbolUtilityServices.GetBlockModelSpaceId(this).Obj as BlockTableRecord;
            if (ms == null) return null;
            var e = new Extents3d(); bool any = false;
            foreach (ObjectId id in ms)
            {
                var en = id.Obj as Entity;
                if (en == null || !en.visible) continue;
                try { e.AddExtents(en.GeometricExtents); any = true; } catch { }
            }
            if (any) ext = e;
            return ext;
        }

        // ---- handles and objects ----
        /// <summary>Puts o into this drawing, owned by owner: gives it the next handle, ties it to the running
        /// transaction (a rollback removes it) and raises ObjectAppended. Containers add the id to their own list.</summary>
        internal ObjectId AddObject(DBObject o, ObjectId owner, bool bind = true)
        {
            if (o.stub != null) throw new InvalidOperationException("eAlreadyInDb");
            var s = new DbStub(this, handseed++) { Obj = o, Type = o.GetType() };
            stubs[s.Handle] = s;
            o.stub = s; o.ownerId = owner; o.erased = false;
            CommandLine.Undo.Added(o);
            DBObject ownerObj = owner.Obj;
            Transaction t = ownerObj != null && ownerObj.stub != null ? Transaction.ActiveFor(ownerObj) : tm.Top;
            if (t != null) t.Created(o); else o.writeOpen = true;
            var en = o as Entity;
            if (en != null && bind) en.Bind(this);
            var h = ObjectAppended; if (h != null) h(this, new ObjectEventArgs(o));
            return new ObjectId(s);
        }
        /// <summary>Takes an object out of the drawing (created in a transaction that was rolled back).</summary>
        internal void Remove(DBObject o)
        {
            if (o.stub == null || o.stub.Obj != o) return;
            o.stub.Obj = null; o.erased = true;
            var owner = o.ownerId.Obj;
            if (owner != null) owner.Unlink(new ObjectId(o.stub));
        }
        /// <summary>The id of a handle, making an empty slot when the handle is not in use (files being read).</summary>
        internal ObjectId IdOf(long handle)
        {
            if (handle == 0) return ObjectId.Null;
            DbStub s;
            if (!stubs.TryGetValue(handle, out s)) { stubs[handle] = s = new DbStub(this, handle); if (handle >= handseed) handseed = handle + 1; }
            return new ObjectId(s);
        }
        internal IEnumerable<DBObject> Objects() { return stubs.Values.Where(s => s.Obj != null).OrderBy(s => s.Handle).Select(s => s.Obj).ToList(); }

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int xRefId)
        {
            DbStub s;
            if (stubs.TryGetValue(objHandle.Value, out s)) return new ObjectId(s);
            if (createIfNotFound) return IdOf(objHandle.Value);
            throw new ArgumentException("eUnknownHandle: " + objHandle);
        }
        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            DbStub s;
            if (stubs.TryGetValue(handle.Value, out s) && s.Obj != null) { id = new ObjectId(s); return true; }
            id = ObjectId.Null; return false;
        }

        // ---- events ----
        public event ObjectEventHandler ObjectAppended;
        public event ObjectEventHandler ObjectModified;
        public event ObjectErasedEventHandler ObjectErased;
        internal void RaiseModified(DBObject o) { var h = ObjectModified; if (h != null) h(this, new ObjectEventArgs(o)); }
        internal void RaiseErased(DBObject o, bool erased) { var h = ObjectErased; if (h != null) h(this, new ObjectErasedEventArgs(o, erased)); }

        public void DisableUndoRecording(bool disable) { undoOff = disable; }
        /// <summary>The whole file is read by ReadDwgFile, so there is nothing left to close.</summary>
        public void CloseInput(bool closeFile) { }

        // ---- default content ----
        void BuildDefault()
        {
            H.blockTable = AddObject(new BlockTable(), ObjectId.Null);
            H.layerTable = AddObject(new LayerTable(), ObjectId.Null);
            H.textStyleTable = AddObject(new TextStyleTable(), ObjectId.Null);
            H.linetypeTable = AddObject(new LinetypeTable(), ObjectId.Null);
            H.viewTable = AddObject(new ViewTable(), ObjectId.Null);
            H.regAppTable = AddObject(new RegAppTable(), ObjectId.Null);
            H.dimStyleTable = AddObject(new DimStyleTable(), ObjectId.Null);
            H.nod = AddObject(new DBDictionary(), ObjectId.Null);
            var nod = (DBDictionary)H.nod.Obj;
            H.layoutDict = nod.SetAt("ACAD_LAYOUT", new DBDictionary());
            var lt = (LinetypeTable)H.linetypeTable.Obj;
            lt.Add(new LinetypeTableRecord { Name = "ByBlock" });
            H.celtype = lt.Add(new LinetypeTableRecord { Name = "ByLayer" });
            var cont = lt.Add(new LinetypeTableRecord { Name = "Continuous", AsciiDescription = "Solid line" });
            var l0 = new LayerTableRecord { Name = "0" };
            l0.Color = Color.FromColorIndex(ColorMethod.ByAci, 7); l0.LinetypeObjectId = cont;
            H.clayer = ((LayerTable)H.layerTable.Obj).Add(l0);
            H.textstyle = ((TextStyleTable)H.textStyleTable.Obj).Add(new TextStyleTableRecord { Name = "Standard", FileName = "arial.ttf" });
            var dt = (DimStyleTable)H.dimStyleTable.Obj;
            dt.Add(new DimStyleTableRecord { Name = "Standard" });
            var iso = new DimStyleTableRecord { Name = "ISO-25" };
            iso.dim.Iso();
            H.dimstyle = dt.Add(iso);
            SetDimstyleData(iso);
            ((RegAppTable)H.regAppTable.Obj).Add(new RegAppTableRecord { Name = "ACAD" });
            var bt = (BlockTable)H.blockTable.Obj;
            var ms = bt.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            var ps = bt.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            Layout.Make(this, "Model", ms, 0, true);
            Layout.Make(this, "Layout1", ps, 1, false);
            handseed = Math.Max(handseed, 0x20);
        }

        // ---- linetype files ----
        /// <summary>Creates the records of the linetypes named (wildcards allowed) from a .lin file, found as given, in
        /// the current folder, beside the drawing or beside acad.exe; acad.lin / acadiso.lin fall back to the
        /// stand-in's own copy of the usual ISO 128 and classic patterns.</summary>
        public void LoadLineTypeFile(string ltName, string filename)
        {
            string text = null;
            foreach (var dir in new[] { "", Environment.CurrentDirectory, this.filename == "" ? "" : Path.GetDirectoryName(this.filename) ?? "", AppDomain.CurrentDomain.BaseDirectory })
            {
                try { string p = dir == "" ? filename : Path.Combine(dir, Path.GetFileName(filename)); if (File.Exists(p)) { text = File.ReadAllText(p); break; } }
                catch { }
            }
            string fn = Path.GetFileName(filename ?? "").ToLowerInvariant();
            if (text == null && (fn == "acadiso.lin" || fn == "acad.lin")) text = LinDefs.Text(fn == "acad.lin" ? 1 / 25.4 : 1);
            if (text == null) throw new FileNotFoundException("eFileNotFound: " + filename);
            var ltt = (LinetypeTable)H.linetypeTable.Obj;
            int n = 0;
            foreach (var d in LinDefs.Parse(text))
            {
                if (!Autodesk.AutoCAD.EditorInput.WildCard.Match(ltName, d.Name)) continue;
                n++;
                if (ltt.Has(d.Name)) continue;
                ltt.AssertWriteEnabled();
                ltt.Add(d);
            }
            if (n == 0) throw new InvalidOperationException("eUndefinedLineType: " + ltName);
        }
    }

    /// <summary>Linetype definitions in .lin form: "*NAME,description" then "A,dash,gap,...".</summary>
    static class LinDefs
    {
        // ISO 128 patterns for a 1 mm pen (W100) and the classic AutoCAD patterns, in millimetres.
        static readonly string[,] defs =
        {
            { "ACAD_ISO02W100", "ISO dash", "12,-3" }, { "ACAD_ISO03W100", "ISO dash space", "12,-18" },
            { "ACAD_ISO04W100", "ISO long-dash dot", "24,-3,0,-3" }, { "ACAD_ISO05W100", "ISO long-dash double-dot", "24,-3,0,-3,0,-3" },
            { "ACAD_ISO06W100", "ISO long-dash triple-dot", "24,-3,0,-3,0,-3,0,-3" }, { "ACAD_ISO07W100", "ISO dot", "0,-3" },
            { "ACAD_ISO08W100", "ISO long-dash short-dash", "24,-3,6,-3" }, { "ACAD_ISO09W100", "ISO long-dash double-short-dash", "24,-3,6,-3,6,-3" },
            { "ACAD_ISO10W100", "ISO dash dot", "12,-3,0,-3" }, { "ACAD_ISO11W100", "ISO double-dash dot", "12,-3,12,-3,0,-3" },
            { "ACAD_ISO12W100", "ISO dash double-dot", "12,-3,0,-3,0,-3" }, { "ACAD_ISO13W100", "ISO double-dash double-dot", "12,-3,12,-3,0,-3,0,-3" },
            { "ACAD_ISO14W100", "ISO dash triple-dot", "12,-3,0,-3,0,-3,0,-3" }, { "ACAD_ISO15W100", "ISO double-dash triple-dot", "12,-3,12,-3,0,-3,0,-3,0,-3" },
            { "BORDER", "Border", "12.7,-6.35,12.7,-6.35,0,-6.35" }, { "CENTER", "Center", "31.75,-6.35,6.35,-6.35" },
            { "DASHDOT", "Dash dot", "12.7,-6.35,0,-6.35" }, { "DASHED", "Dashed", "12.7,-6.35" },
            { "DIVIDE", "Divide", "12.7,-6.35,0,-6.35,0,-6.35" }, { "DOT", "Dot", "0,-6.35" },
            { "HIDDEN", "Hidden", "6.35,-3.175" }, { "PHANTOM", "Phantom", "31.75,-6.35,6.35,-6.35,6.35,-6.35" },
        };
        internal static string Text(double k)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < defs.GetLength(0); i++)
            {
                var d = defs[i, 2].Split(',').Select(x => (double.Parse(x, System.Globalization.CultureInfo.InvariantCulture) * k).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture));
                sb.Append('*').Append(defs[i, 0]).Append(',').Append(defs[i, 1]).Append("\nA,").Append(string.Join(",", d)).Append('\n');
            }
            return sb.ToString();
        }
        internal static IEnumerable<LinetypeTableRecord> Parse(string text)
        {
            LinetypeTableRecord cur = null;
            foreach (var raw in text.Split('\n'))
            {
                string l = raw.Trim(); int sc = l.IndexOf(';'); if (sc >= 0) l = l.Substring(0, sc).Trim();
                if (l.StartsWith("*"))
                {
                    if (cur != null) yield return cur;
                    int c = l.IndexOf(',');
                    cur = new LinetypeTableRecord { Name = (c < 0 ? l.Substring(1) : l.Substring(1, c - 1)).Trim(), AsciiDescription = c < 0 ? "" : l.Substring(c + 1).Trim() };
                }
                else if (cur != null && l.StartsWith("A", StringComparison.OrdinalIgnoreCase))
                {
                    // complex elements [shape or text,...] count as zero-length dashes
                    var body = System.Text.RegularExpressions.Regex.Replace(l.Substring(1), @"\[[^\]]*\]", "0");
                    foreach (var p in body.Split(',').Select(x => x.Trim()).Where(x => x != ""))
                    {
                        double v; if (double.TryParse(p, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)) cur.dashes.Add(v);
                    }
                }
            }
            if (cur != null) yield return cur;
        }
    }

    public sealed class HostApplicationServices
    {
        static readonly HostApplicationServices current = new HostApplicationServices();
        public static HostApplicationServices Current { get { return current; } }
        /// <summary>The drawing that name look-ups of objects not yet in a drawing use (the active document's).</summary>
        public static Database WorkingDatabase { get; set; }
        /// <summary>
        /// This stub returns a fixed key whatever product runs; AutoCAD returns the key of the
        /// running product and release.
        /// </summary>
        public string UserRegistryProductRootKey { get { return @"Software\Autodesk\AutoCAD\R24.0\ACAD-4101:409"; } }
    }

    public static class SymbolUtilityServices
    {
        static ObjectId Rec(ObjectId table, string name) { var t = table.Obj as SymbolTable; return t == null ? ObjectId.Null : t.Lookup(name); }
        public static ObjectId GetBlockModelSpaceId(Database db) { return Rec(db.BlockTableId, BlockTableRecord.ModelSpace); }
        internal static ObjectId GetBlockPaperSpaceId(Database db) { return Rec(db.BlockTableId, BlockTableRecord.PaperSpace); }
        public static ObjectId GetLinetypeByLayerId(Database db) { return Rec(db.LinetypeTableId, "ByLayer"); }
        public static ObjectId GetLinetypeByBlockId(Database db) { return Rec(db.LinetypeTableId, "ByBlock"); }
        internal static ObjectId GetLinetypeContinuousId(Database db) { return Rec(db.LinetypeTableId, "Continuous"); }
    }
}
