/*
 * Draws a preview control: each paint clears to the palette background, has FormPreviews.Paint
 * draw the stored dialog string and section into the client area, then outlines it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TorvoLia
{
    internal class FormPreview : Control
    {
        private readonly string dialog;
        private readonly DlgSection sec;
        public FormPreview(string dlg, DlgSection s) {
            dialog = dlg; sec = s;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer,
                true);
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.Clear(DtPalette.PvBg);
            FormPreviews.Paint(dialog, g, ClientRectangle, sec);
            // Drawn last so the border sits on top of the preview, with Width − 1 and Height − 1
            // keeping the line inside the control.
            using (var pen = new Pen(DtPalette.Line))
                g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
}
