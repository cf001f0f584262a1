// Part of the plain stand-in for AutoCAD: a plain in-memory stand-in for AutoCAD's COM automation object
// (Application.AcadApplication), with only the members the plug-in calls: the menu group's pop-up menus and the
// menu bar. Nothing is drawn; the menus live in memory for the session.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class AcadAutomation
    {
        internal static readonly AcadAutomation App = new AcadAutomation();
        public AcadMenuBar MenuBar { get; } = new AcadMenuBar();
        public AcadMenuGroups MenuGroups { get; }
        AcadAutomation() { MenuGroups = new AcadMenuGroups(new AcadMenuGroup(MenuBar)); }
    }

    public sealed class AcadMenuGroups
    {
        readonly AcadMenuGroup only;
        internal AcadMenuGroups(AcadMenuGroup g) { only = g; }
        public AcadMenuGroup Item(int index) { return index == 0 ? only : throw new System.ArgumentException("Invalid index"); }
    }

    public sealed class AcadMenuGroup
    {
        internal AcadMenuGroup(AcadMenuBar bar) { Menus = new AcadPopupMenus(bar); }
        public AcadPopupMenus Menus { get; }
    }

    // The menu group's pop-up menus, and the menu bar: both lists of pop-up menus by index.
    public class AcadMenuList
    {
        internal readonly List<AcadPopupMenu> List = new List<AcadPopupMenu>();
        public int Count { get { return List.Count; } }
        public AcadPopupMenu Item(int index) { return List[index]; }
    }

    public sealed class AcadMenuBar : AcadMenuList { }

    public sealed class AcadPopupMenus : AcadMenuList
    {
        readonly AcadMenuBar bar;
        internal AcadPopupMenus(AcadMenuBar b) { bar = b; }
        public AcadPopupMenu Add(string name) { var m = new AcadPopupMenu(name, bar); List.Add(m); return m; }
    }

    public sealed class AcadPopupMenu
    {
        readonly List<AcadPopupMenuItem> items = new List<AcadPopupMenuItem>();
        readonly AcadMenuBar bar;
        internal AcadPopupMenu(string name, AcadMenuBar b) { Name = name; bar = b; }
        public string Name { get; }
        public int Count { get { return items.Count; } }
        public AcadPopupMenuItem Item(int index) { return items[index]; }
        public bool OnMenuBar { get { return bar.List.Contains(this); } }
        // An index past the end appends, as in AutoCAD.
        public void InsertInMenuBar(int index) { if (!OnMenuBar) bar.List.Insert(System.Math.Min(index, bar.Count), this); }

        public AcadPopupMenuItem AddMenuItem(int index, string label, string macro) { return Insert(index, new AcadPopupMenuItem(this, label, macro, null)); }
        public AcadPopupMenuItem AddSeparator(int index) { return Insert(index, new AcadPopupMenuItem(this, "", "", null)); }
        public AcadPopupMenu AddSubMenu(int index, string label)
        {
            var sub = new AcadPopupMenu(label, bar);
            Insert(index, new AcadPopupMenuItem(this, label, "", sub));
            return sub;
        }

        AcadPopupMenuItem Insert(int index, AcadPopupMenuItem it) { items.Insert(System.Math.Min(index, items.Count), it); return it; }
        internal void Remove(AcadPopupMenuItem it) { items.Remove(it); }
    }

    public sealed class AcadPopupMenuItem
    {
        readonly AcadPopupMenu parent;
        internal readonly string Label, Macro;
        internal readonly AcadPopupMenu SubMenu;
        internal AcadPopupMenuItem(AcadPopupMenu p, string label, string macro, AcadPopupMenu sub) { parent = p; Label = label; Macro = macro; SubMenu = sub; }
        // Later items move up one index.
        public void Delete() { parent.Remove(this); }
    }
}
