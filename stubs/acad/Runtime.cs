// Part of the plain stand-in for AutoCAD's API: Runtime (command attributes, RX classes, disposable wrappers).
using System;
using System.Collections.Generic;
using System.Threading;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags { Modal = 0, UsePickSet = 2, Session = 0x200000 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
        public string GlobalName { get; private set; }
        public CommandFlags Flags { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class CommandClassAttribute : Attribute
    {
        public CommandClassAttribute(Type type) { Type = type; }
        public Type Type { get; private set; }
    }

    public interface IExtensionApplication { void Initialize(); void Terminate(); }

    // AutoCAD's numbers for LISP values passed in a ResultBuffer.
    public enum LispDataType
    {
        None = 5000, Double = 5001, Point2d = 5002, Int16 = 5003, Angle = 5004, Text = 5005, ObjectId = 5006,
        SelectionSet = 5007, Orientation = 5008, Point3d = 5009, Int32 = 5010, Void = 5014, ListBegin = 5016,
        ListEnd = 5017, DottedPair = 5018, Nil = 5019, T_atom = 5021
    }

    /// <summary>Base of every wrapped object. UnmanagedObject is a number unique to this object (AutoCAD's native pointer).</summary>
    public abstract class DisposableWrapper : IDisposable
    {
        static long next = 0x10000;
        long ptr; bool disposed;
        /// <summary>
        /// The number is drawn on first read from a shared counter that steps by 16, so the first
        /// object read gets 0x10010; AutoCAD returns the object's real native pointer.
        /// </summary>
        public IntPtr UnmanagedObject { get { if (ptr == 0) ptr = Interlocked.Add(ref next, 16); return new IntPtr(ptr); } }
        internal bool IsDisposed { get { return disposed; } }
        public void Dispose() { if (disposed) return; disposed = true; DeleteUnmanagedObject(); GC.SuppressFinalize(this); }
        protected virtual void DeleteUnmanagedObject() { }
    }

    public abstract class RXObject : DisposableWrapper
    {
        public RXClass GetRXClass() { return RXClass.Of(GetType()); }
        public static RXClass GetClass(Type type) { return RXClass.Of(type); }
    }

    /// <summary>Class information: the AcDb name, the DXF name and the class hierarchy (from the .NET types).</summary>
    public sealed class RXClass : RXObject
    {
        static readonly Dictionary<Type, RXClass> all = new Dictionary<Type, RXClass>();
        // DXF names of the classes whose name differs from their upper-cased .NET name.
        static readonly Dictionary<string, string> dxf = new Dictionary<string, string>
        {
            { "Polyline", "LWPOLYLINE" }, { "Polyline2d", "POLYLINE" }, { "Polyline3d", "POLYLINE" }, { "DBText", "TEXT" },
            { "AttributeDefinition", "ATTDEF" }, { "AttributeReference", "ATTRIB" }, { "BlockReference", "INSERT" },
            { "Dimension", "DIMENSION" }, { "RotatedDimension", "DIMENSION" }, { "AlignedDimension", "DIMENSION" },
            { "BlockTableRecord", "BLOCK_RECORD" }, { "LayerTableRecord", "LAYER" }, { "LinetypeTableRecord", "LTYPE" },
            { "TextStyleTableRecord", "STYLE" }, { "DimStyleTableRecord", "DIMSTYLE" }, { "RegAppTableRecord", "APPID" },
            { "ViewTableRecord", "VIEW" }, { "DBDictionary", "DICTIONARY" }, { "DrawOrderTable", "SORTENTSTABLE" },
            { "SpatialFilter", "SPATIAL_FILTER" }, { "PlotSettings", "PLOTSETTINGS" }, { "Ole2Frame", "OLE2FRAME" },
            { "BlockTable", "" }, { "LayerTable", "" }, { "LinetypeTable", "" }, { "TextStyleTable", "" },
            { "DimStyleTable", "" }, { "RegAppTable", "" }, { "ViewTable", "" }, { "Entity", "" }, { "Curve", "" },
            { "DBObject", "" }, { "SymbolTable", "" }, { "SymbolTableRecord", "" }
        };
        readonly Type type;
        RXClass(Type t) { type = t; }
        internal static RXClass Of(Type t)
        {
            lock (all) { RXClass c; if (!all.TryGetValue(t, out c)) all[t] = c = new RXClass(t); return c; }
        }
        /// <summary>
        /// Every type gets the AcDb prefix here, so RXObject gives AcDbRXObject, whereas AutoCAD
        /// names that class AcRxObject.
        /// </summary>
        public string Name { get { return "AcDb" + type.Name; } }
        public string DxfName { get { string d; return dxf.TryGetValue(type.Name, out d) ? d : type.Name.ToUpperInvariant(); } }
        public bool IsDerivedFrom(RXClass other) { return other != null && other.type.IsAssignableFrom(type); }
        public override string ToString() { return Name; }
    }
}

namespace Autodesk.AutoCAD.GraphicsInterface
{
    /// <summary>Anything that can be drawn (base of DBObject; passed to TransientManager).</summary>
    public abstract class Drawable : Autodesk.AutoCAD.Runtime.RXObject { }

    public struct FontDescriptor
    {
        string typeFace; bool bold, italic; int charset, pitchAndFamily;
        public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily)
        { this.typeFace = typeFace; this.bold = bold; this.italic = italic; charset = characterSet; this.pitchAndFamily = pitchAndFamily; }
        /// <summary>
        /// Only TypeFace can be read back here; bold, italic, character set and pitch are stored
        /// but not exposed, unlike AutoCAD's FontDescriptor, which has properties for them.
        /// </summary>
        public string TypeFace { get { return typeFace; } }
    }
}
