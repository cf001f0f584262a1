// Part of the plain stand-in for AutoCAD: Autodesk.Windows ribbon classes holding their state. The stand-in shows no
// ribbon (ComponentManager.Ribbon is null, as in AutoCAD's classic-menu mode); the WPF types compile but do not run here.
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        /// <summary>
        /// In AutoCAD this gives the ribbon's RibbonControl once the ribbon has been created; this
        /// stub gives null every time, so ribbon-building code here always takes its no-ribbon
        /// path.
        /// </summary>
        public static RibbonControl Ribbon { get { return null; } }
    }

    public enum RibbonItemSize { Standard = 0, Large = 1 }

    public class RibbonItemCollection : Collection<RibbonItem> { }
    public class RibbonPanelCollection : Collection<RibbonPanel> { }
    public class RibbonTabCollection : Collection<RibbonTab> { }

    public class RibbonControl
    {
        readonly RibbonTabCollection tabs = new RibbonTabCollection();
        public RibbonTabCollection Tabs { get { return tabs; } }
        public RibbonTab FindTab(string id)
        {
            foreach (RibbonTab t in tabs) if (t.Id == id) return t;
            return null;
        }
    }

    public class RibbonTab
    {
        readonly RibbonPanelCollection panels = new RibbonPanelCollection();
        public string Id { get; set; }
        public string Title { get; set; }
        public bool IsVisible { get; set; } = true;
        public RibbonPanelCollection Panels { get { return panels; } }
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        readonly RibbonItemCollection items = new RibbonItemCollection();
        public string Title { get; set; }
        public RibbonCommandItem DialogLauncher { get; set; }
        public RibbonItemCollection Items { get { return items; } }
    }

    public class RibbonItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public ImageSource Image { get; set; }
        public ImageSource LargeImage { get; set; }
        public Orientation Orientation { get; set; }
        public RibbonItemSize Size { get; set; }
    }

    public class RibbonCommandItem : RibbonItem
    {
        public ICommand CommandHandler { get; set; }
        public object CommandParameter { get; set; }
    }

    public class RibbonButton : RibbonCommandItem { }
    public class RibbonRowPanel : RibbonItem
    {
        readonly RibbonItemCollection items = new RibbonItemCollection();
        public RibbonItemCollection Items { get { return items; } }
    }
    public class RibbonRowBreak : RibbonItem { }
    public class RibbonPanelBreak : RibbonItem { }
}
