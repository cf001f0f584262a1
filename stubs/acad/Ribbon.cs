// Part of the plain stand-in for AutoCAD: Autodesk.AutoCAD.Ribbon. The stand-in has no ribbon, so RibbonPaletteSet is null.
using System;

namespace Autodesk.AutoCAD.Ribbon
{
    public class RibbonPaletteSet : Autodesk.AutoCAD.Windows.PaletteSet
    {
        internal RibbonPaletteSet() : base("Ribbon", Guid.Empty) { }
        public event EventHandler WorkspaceLoaded;
    }

    public static class RibbonServices
    {
        public static RibbonPaletteSet RibbonPaletteSet { get { return null; } }
    }
}
