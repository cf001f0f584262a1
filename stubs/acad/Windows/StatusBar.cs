// Part of the plain stand-in for AutoCAD: the status bar, tray items and bubble windows only keep their state.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace Autodesk.AutoCAD.Windows
{
    public enum IconType { Information = 1 }
    public enum TrayItemBubbleWindowCloseReason { HyperlinkClicked = 4 }

    public class TrayItemBubbleWindowClosedEventArgs : EventArgs
    {
        internal TrayItemBubbleWindowClosedEventArgs(TrayItemBubbleWindowCloseReason r) { CloseReason = r; }
        public TrayItemBubbleWindowCloseReason CloseReason { get; private set; }
    }
    public delegate void TrayItemBubbleWindowClosedEventHandler(object sender, TrayItemBubbleWindowClosedEventArgs e);

    public class StatusBar
    {
        readonly TrayItemCollection items = new TrayItemCollection();
        public TrayItemCollection TrayItems { get { return items; } }
        public void Update() { }
    }

    public class TrayItemCollection : IEnumerable
    {
        readonly List<TrayItem> items = new List<TrayItem>();
        public int Add(TrayItem item) { items.Add(item); return items.Count - 1; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class StatusBarItem : IDisposable
    {
        public Icon Icon { get; set; }
        public string ToolTipText { get; set; }
        public bool Visible { get; set; }
        public void Dispose() { }
    }

    public class TrayItem : StatusBarItem
    {
        internal readonly List<TrayItemBubbleWindow> Bubbles = new List<TrayItemBubbleWindow>();
        /// <summary>
        /// The window is only kept in Bubbles, so nothing appears and Closed is never raised;
        /// AutoCAD shows the bubble and raises Closed when it closes.
        /// </summary>
        public void ShowBubbleWindow(TrayItemBubbleWindow window) { Bubbles.Add(window); }
    }

    public class TrayItemBubbleWindow : IDisposable
    {
        public string Title { get; set; }
        public string Text { get; set; }
        public string HyperText { get; set; }
        public string HyperLink { get; set; }
        public IconType IconType { get; set; }
        public event TrayItemBubbleWindowClosedEventHandler Closed;
        public void Dispose() { }
    }
}
