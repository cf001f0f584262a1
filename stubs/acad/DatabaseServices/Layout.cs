// Part of the plain stand-in for AutoCAD's API: layouts, plot settings and their validator (stored state only;
// nothing is plotted). The validator knows two devices and the ISO A0-A4 media of the PDF driver.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Plot settings are kept as plain fields, and nothing is plotted. The validator's setters
    /// check device, media and style names against fixed lists and write straight into a
    /// PlotSettings. The layout manager adds and removes Layout objects in the working drawing's
    /// layout dictionary, pairing each new layout with a new paper-space block record. Layout.Make
    /// stores the layout under its name and sets that record's layoutId to the new entry.
    /// </summary>
    public enum PlotPaperUnit { Inches = 0, Millimeters = 1, Pixels = 2 }
    public enum PlotRotation { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }
    public enum PlotType { Display = 0, Extents = 1, Limits = 2, View = 3, Window = 4, Layout = 5 }
    public enum StdScaleType { ScaleToFit = 0, StdScale1To1 = 16 }

    public struct CustomScale
    {
        readonly double num, den;
        public CustomScale(double numerator, double denominator) { num = numerator; den = denominator; }
    }

    public class PlotSettings : DBObject
    {
        internal bool modelType;
        internal string device = "None", media = "", styleSheet = "";
        internal PlotPaperUnit units = PlotPaperUnit.Millimeters;
        internal PlotRotation rotation;
        internal PlotType plotType = PlotType.Layout;
        internal bool useStdScale = true, centered, plotTransparency;
        internal StdScaleType stdScale = StdScaleType.StdScale1To1;
        internal CustomScale customScale = new CustomScale(1, 1);
        internal Extents2d window;

        public PlotSettings(bool modelType) { this.modelType = modelType; }
        public bool ModelType { get { return modelType; } }
        public string CanonicalMediaName { get { return media; } }
        public PlotRotation PlotRotation { get { return rotation; } }
        public bool PlotTransparency { get { return plotTransparency; } set { AssertWriteEnabled(); plotTransparency = value; } }
        /// <summary>Paper width and height in millimetres, read from the media name ("..._(420.00_x_297.00_MM)"); 0,0 with no media.</summary>
        public Point2d PlotPaperSize
        {
            get
            {
                var m = Regex.Match(media ?? "", @"\((\d+(?:\.\d+)?)_x_(\d+(?:\.\d+)?)_(MM|Inches)\)", RegexOptions.IgnoreCase);
                if (!m.Success) return new Point2d(0, 0);
                double k = m.Groups[3].Value.Equals("MM", StringComparison.OrdinalIgnoreCase) ? 1 : 25.4;
                return new Point2d(double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * k, double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * k);
            }
        }
        /// <summary>Copies every plot setting (not whether it is model space, not a layout's own name, tab or block).</summary>
        public void CopyFrom(PlotSettings other)
        {
            AssertWriteEnabled();
            foreach (var f in ObjState.Fields(typeof(PlotSettings)))
                if (f.DeclaringType == typeof(PlotSettings) && f.Name != "modelType") f.SetValue(this, f.GetValue(other));
        }
    }

    public sealed class Layout : PlotSettings
    {
        internal string layoutName = ""; internal int tabOrder; internal ObjectId blockId;
        public Layout() : base(false) { }
        public string LayoutName { get { return layoutName; } }
        public int TabOrder { get { return tabOrder; } }
        public ObjectId BlockTableRecordId { get { return blockId; } }

        internal static ObjectId Make(Database db, string name, ObjectId btr, int tab, bool model)
        {
            var l = new Layout { layoutName = name, tabOrder = tab, blockId = btr, modelType = model };
            if (!model) { l.device = "None"; l.media = "ISO_A4_(297.00_x_210.00_MM)"; }
            var d = (DBDictionary)db.LayoutDictionaryId.Obj;
            d.AssertWriteEnabled();
            var id = d.SetAt(name, l);
            var b = (BlockTableRecord)btr.Obj; b.AssertWriteEnabled(); b.layoutId = id;
            return id;
        }
    }

    /// <summary>The layouts of the working drawing (HostApplicationServices.WorkingDatabase).</summary>
    public sealed class LayoutManager : RXObject
    {
        static readonly LayoutManager current = new LayoutManager();
        public static LayoutManager Current { get { return current; } }
        static Database Db { get { var db = HostApplicationServices.WorkingDatabase; if (db == null) throw new InvalidOperationException("eNoDatabase"); return db; } }
        static DBDictionary Dict(Database db) { return (DBDictionary)db.LayoutDictionaryId.Obj; }

        public bool LayoutExists(string name) { return !Dict(Db).Lookup(name).IsNull; }
        public string CurrentLayout
        {
            get { return Db.H.currentLayout; }
            set
            {
                var db = Db; var id = Dict(db).Lookup(value);
                if (id.IsNull) throw new ArgumentException("eKeyNotFound: layout " + value);
                db.H.currentLayout = ((Layout)id.Obj).layoutName;
            }
        }
        public ObjectId CreateLayout(string newName)
        {
            var db = Db; var d = Dict(db);
            if (string.IsNullOrEmpty(newName) || !d.Lookup(newName).IsNull) throw new ArgumentException("eDuplicateRecordName: layout " + newName);
            var bt = (BlockTable)db.BlockTableId.Obj;
            string bn = BlockTableRecord.PaperSpace;
            for (int i = 0; bt.Has(bn); i++) bn = BlockTableRecord.PaperSpace + i.ToString(CultureInfo.InvariantCulture);
            bt.AssertWriteEnabled();
            var btr = bt.Add(new BlockTableRecord { Name = bn });
            int tab = d.entries.Select(e => e.Value.Obj as Layout).Where(l => l != null && !l.erased).Select(l => l.tabOrder).DefaultIfEmpty(0).Max() + 1;
            return Layout.Make(db, newName, btr, tab, false);
        }
        public void DeleteLayout(string name)
        {
            var db = Db; var d = Dict(db);
            var id = d.Lookup(name);
            if (id.IsNull) throw new ArgumentException("eKeyNotFound: layout " + name);
            var l = (Layout)id.Obj;
            if (l.modelType) throw new InvalidOperationException("eInvalidInput: the Model layout cannot be deleted");
            if (string.Equals(db.H.currentLayout, l.layoutName, StringComparison.OrdinalIgnoreCase)) db.H.currentLayout = "Model";
            var b = l.blockId.Obj;
            l.Erase();
            if (b != null) b.Erase();
            // AutoCAD keeps at least one paper layout.
            if (!d.entries.Any(e => { var x = e.Value.Obj as Layout; return x != null && !x.erased && !x.modelType; })) CreateLayout("Layout1");
        }
    }

    public sealed class PlotSettingsValidator : RXObject
    {
        static readonly PlotSettingsValidator current = new PlotSettingsValidator();
        public static PlotSettingsValidator Current { get { return current; } }
        static readonly string[] devices = { "None", "DWG To PDF.pc3" };
        static readonly string[] styles = { "acad.ctb", "monochrome.ctb", "Grayscale.ctb", "Screening 50%.ctb" };
        static readonly string[] medias = Medias();
        static string[] Medias()
        {
            var sizes = new[] { Tuple.Create("A0", 841, 1189), Tuple.Create("A1", 594, 841), Tuple.Create("A2", 420, 594), Tuple.Create("A3", 297, 420), Tuple.Create("A4", 210, 297) };
            Func<int, string> f = v => v.ToString(CultureInfo.InvariantCulture) + ".00";
            return sizes.SelectMany(s => new[]
            {
                "ISO_full_bleed_" + s.Item1 + "_(" + f(s.Item3) + "_x_" + f(s.Item2) + "_MM)", "ISO_full_bleed_" + s.Item1 + "_(" + f(s.Item2) + "_x_" + f(s.Item3) + "_MM)",
                "ISO_" + s.Item1 + "_(" + f(s.Item3) + "_x_" + f(s.Item2) + "_MM)", "ISO_" + s.Item1 + "_(" + f(s.Item2) + "_x_" + f(s.Item3) + "_MM)"
            }).ToArray();
        }
        static StringCollection List(string[] a) { var c = new StringCollection(); c.AddRange(a); return c; }

        public StringCollection GetPlotDeviceList() { return List(devices); }
        public StringCollection GetPlotStyleSheetList() { return List(styles); }
        /// <summary>
        /// The plotSet argument is ignored, so every device, "None" included, gets the same twenty
        /// ISO media names. In AutoCAD the list depends on the device configured on plotSet.
        /// </summary>
        public StringCollection GetCanonicalMediaNameList(PlotSettings plotSet) { return List(medias); }
        public string GetLocaleMediaName(PlotSettings plotSet, string canonicalName) { return (canonicalName ?? "").Replace('_', ' '); }
        /// <summary>
        /// In this stub this does nothing, since the device and media lists here are fixed. In
        /// AutoCAD it rebuilds the device and media lists for plotSet.
        /// </summary>
        public void RefreshLists(PlotSettings plotSet) { }

        public void SetPlotConfigurationName(PlotSettings plotSet, string plotDeviceName, string mediaName)
        {
            var d = devices.FirstOrDefault(x => string.Equals(x, plotDeviceName, StringComparison.OrdinalIgnoreCase));
            if (d == null) throw new ArgumentException("eInvalidInput: plot device " + plotDeviceName);
            plotSet.AssertWriteEnabled(); plotSet.device = d;
            if (mediaName != null) SetCanonicalMediaName(plotSet, mediaName);
        }
        public void SetCanonicalMediaName(PlotSettings plotSet, string mediaName)
        {
            if (!medias.Contains(mediaName)) throw new ArgumentException("eInvalidInput: media " + mediaName);
            plotSet.AssertWriteEnabled(); plotSet.media = mediaName;
        }
        public void SetCurrentStyleSheet(PlotSettings plotSet, string styleSheetName)
        {
            var s = styles.FirstOrDefault(x => string.Equals(x, styleSheetName, StringComparison.OrdinalIgnoreCase));
            if (s == null) throw new ArgumentException("eInvalidInput: plot style table " + styleSheetName);
            plotSet.AssertWriteEnabled(); plotSet.styleSheet = s;
        }
        public void SetPlotPaperUnits(PlotSettings plotSet, PlotPaperUnit units) { plotSet.AssertWriteEnabled(); plotSet.units = units; }
        public void SetPlotRotation(PlotSettings plotSet, PlotRotation rotation) { plotSet.AssertWriteEnabled(); plotSet.rotation = rotation; }
        public void SetPlotType(PlotSettings plotSet, PlotType plotType) { plotSet.AssertWriteEnabled(); plotSet.plotType = plotType; }
        public void SetUseStandardScale(PlotSettings plotSet, bool useStandard) { plotSet.AssertWriteEnabled(); plotSet.useStdScale = useStandard; }
        public void SetStdScaleType(PlotSettings plotSet, StdScaleType scaleType) { plotSet.AssertWriteEnabled(); plotSet.stdScale = scaleType; }
        public void SetCustomPrintScale(PlotSettings plotSet, CustomScale scale) { plotSet.AssertWriteEnabled(); plotSet.customScale = scale; plotSet.useStdScale = false; }
        public void SetPlotCentered(PlotSettings plotSet, bool isCentered) { plotSet.AssertWriteEnabled(); plotSet.centered = isCentered; }
        public void SetPlotWindowArea(PlotSettings plotSet, Extents2d window) { plotSet.AssertWriteEnabled(); plotSet.window = window; }
    }
}
