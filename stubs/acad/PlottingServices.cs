// Part of the plain stand-in for AutoCAD: Autodesk.AutoCAD.PlottingServices. Nothing is rendered; the plot engine
// keeps its state and reports each document it would print on standard error.
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.PlottingServices
{
    public enum ProcessPlotState { NotPlotting = 0, ForegroundPlotting = 1 }
    public enum MatchingPolicy { MatchEnabled = 2 }
    public enum PlotMessageIndex { DialogTitle = 0, SheetSetProgressCaption = 6 }

    public static class PlotFactory
    {
        internal static int Engines;
        /// <summary>
        /// The state here follows engines that were created and not yet disposed, so it reads
        /// ForegroundPlotting from CreatePublishEngine until Dispose, even if no plot has begun.
        /// </summary>
        public static ProcessPlotState ProcessPlotState { get { return Engines > 0 ? ProcessPlotState.ForegroundPlotting : ProcessPlotState.NotPlotting; } }
        public static PlotEngine CreatePublishEngine() { Engines++; return new PlotEngine(); }
    }

    public class PlotInfo : IDisposable
    {
        public ObjectId Layout { get; set; }
        public PlotSettings OverrideSettings { get; set; }
        public void Dispose() { }
    }

    public class PlotPageInfo : IDisposable { public void Dispose() { } }

    public class PlotInfoValidator : IDisposable
    {
        public MatchingPolicy MediaMatchingPolicy { get; set; }
        /// <summary>
        /// Only a null PlotInfo is refused here; AutoCAD's validator also checks the layout and its
        /// settings against the plot device.
        /// </summary>
        public void Validate(PlotInfo info) { if (info == null) throw new ArgumentNullException("info"); }
        public void Dispose() { }
    }

    public class PlotProgressDialog : IDisposable
    {
        readonly string[] msgs = new string[16];
        public PlotProgressDialog(bool isPreview, int sheets, bool showCancelSheetButton) { }
        public bool IsVisible { get; set; }
        public void set_PlotMsgString(PlotMessageIndex index, string text) { msgs[(int)index] = text; }
        public void OnBeginPlot() { }
        public void OnEndPlot() { }
        public void OnBeginSheet() { }
        public void OnEndSheet() { }
        public void Dispose() { }
    }

    public class PlotEngine : IDisposable
    {
        string file;
        int pages;
        bool disposed;
        internal PlotEngine() { }
        public void BeginPlot(PlotProgressDialog dialog, object parameters) { }
        public void BeginDocument(PlotInfo info, string documentName, object parameters, int copies, bool plotToFile, string fileName)
        { file = plotToFile ? fileName : null; pages = 0; }
        public void BeginPage(PlotPageInfo pageInfo, PlotInfo plotInfo, bool lastPage, object parameters) { pages++; }
        public void BeginGenerateGraphics(object parameters) { }
        public void EndGenerateGraphics(object parameters) { }
        public void EndPage(object parameters) { }
        public void EndDocument(object parameters)
        { Console.Error.WriteLine("acad: plot of " + pages + " page(s)" + (file != null ? " to " + file : "") + " (the stand-in does not render)"); }
        public void EndPlot(object parameters) { }
        public void Dispose() { if (!disposed) { disposed = true; PlotFactory.Engines--; } }
    }
}
