// Part of the plain stand-in for AutoCAD: PaletteSet shows its palettes (WinForms controls) as tabs of a Form.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    [Flags] public enum DockSides { None = 0, Left = 0x1000, Right = 0x2000 }
    [Flags] public enum PaletteSetStyles { ShowPropertiesMenu = 2, ShowAutoHideButton = 4, ShowCloseButton = 8 }

    public class Palette
    {
        internal Palette(string name) { Name = name; }
        internal readonly string Name;
    }

    public class PaletteSet : Window
    {
        readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };

        public PaletteSet(string name, Guid toolId) : this(name, null, toolId) { }
        public PaletteSet(string name, string cmd, Guid toolId) : base(new Form { Text = name, ShowInTaskbar = false, Size = new Size(300, 600) })
        {
            Form.Controls.Add(tabs);
            // Closing a palette set only hides it, as in AutoCAD.
            Form.FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Form.Hide(); } };
        }

        public DockSides Dock { get; set; }
        public DockSides DockEnabled { get; set; }
        public PaletteSetStyles Style { get; set; }
        public bool KeepFocus { get; set; }
        public Size MinimumSize { get { return Form.MinimumSize; } set { Form.MinimumSize = value; } }

        public Palette Add(string name, Control control)
        {
            var page = new TabPage(name);
            control.Dock = DockStyle.Fill;
            page.Controls.Add(control);
            tabs.TabPages.Add(page);
            return new Palette(name);
        }

        // A web palette: the stand-in has no browser, so the page shows its address as a link.
        public Palette Add(string name, Uri url)
        {
            var link = new LinkLabel { Text = url.ToString(), Dock = DockStyle.Top, AutoSize = true };
            link.LinkClicked += (s, e) => { try { System.Diagnostics.Process.Start(url.ToString()); } catch { } };
            var page = new TabPage(name);
            page.Controls.Add(link);
            tabs.TabPages.Add(page);
            return new Palette(name);
        }
    }
}
