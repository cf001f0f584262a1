// Part of the plain stand-in for AutoCAD: Autodesk.AutoCAD.Windows.Window, a WinForms form behind AutoCAD's windows.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    public class Window : IDisposable
    {
        internal readonly Form Form;
        internal Window(Form form) { Form = form; }

        public IntPtr Handle { get { return Form.Handle; } }
        public Point Location { get { return Form.Location; } set { Form.Location = value; } }
        public Size Size { get { return Form.Size; } set { Form.Size = value; } }
        public virtual bool Visible { get { return Form.Visible; } set { Form.Visible = value; } }
        /// <summary>
        /// Pixel values are returned unscaled here; AutoCAD divides them by the screen's DPI scale.
        /// </summary>
        public System.Windows.Point DeviceIndependentLocation { get { return new System.Windows.Point(Form.Left, Form.Top); } }
        public System.Windows.Size DeviceIndependentSize { get { return new System.Windows.Size(Form.Width, Form.Height); } }
        public void Focus() { if (Form.Visible) Form.Focus(); }
        public void Dispose() { }
    }
}
