// Part of the plain stand-in for AutoCAD: Autodesk.AutoCAD.GraphicsInterface. Transient graphics draw nothing here
// (Drawable and FontDescriptor stand in Runtime.cs).
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public enum TransientDrawingMode { DirectTopmost = 0, DirectShortTerm = 1, Highlight = 2 }

    public class TransientManager : Autodesk.AutoCAD.Runtime.RXObject
    {
        static readonly TransientManager current = new TransientManager();
        readonly HashSet<Drawable> shown = new HashSet<Drawable>();
        public static TransientManager CurrentTransientManager { get { return current; } }
        public bool AddTransient(Drawable drawable, TransientDrawingMode mode, int subDrawingMode, IntegerCollection viewportNumbers) { return shown.Add(drawable); }
        public bool EraseTransient(Drawable drawable, IntegerCollection viewportNumbers) { return shown.Remove(drawable); }
    }
}
