/*
 * Implements the NHOM command, which asks on the command line for a command group and then shows a
 * modal dialog with one button per command in that group. Once the dialog closes, it sends the
 * chosen command to AutoCAD. Group keywords and panel names come from ArchRibbon.HubPanels, the
 * buttons come from ArchRibbon.List filtered by panel, and each button carries a small coloured
 * glyph drawn by Glyph. The dialog and the command share only the captured cmd variable: a
 * button's click handler sets it, and Nhom reads it after ShowModalDialog returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace TorvoLia
{
    // Hộp chọn nhóm lệnh: chọn nhóm trên dòng lệnh rồi bấm lệnh trong hộp.
    public class KtHub
    {
        [CommandMethod("NHOM")]
        public void Nhom()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // Without an active document there is no editor to prompt and nowhere to send a
            // command, so the command ends silently.
            if (doc == null) return;
            // Inverts HubPanels into a keyword-to-panel-name map, taking the first element of each
            // value as the keyword. Lookup ignores case, so two keywords that differ only in case
            // make ToDictionary throw.
            var panels = ArchRibbon.HubPanels.ToDictionary(
                p => p.Value[0], p => p.Key, StringComparer.OrdinalIgnoreCase);
            // The keywords appear twice: in the prompt text in the usual [A/B/C] form, and as the
            // space-separated keyword list the editor accepts.
            var opt = new Autodesk.AutoCAD.EditorInput.PromptKeywordOptions(
                "\nNhóm lệnh [" + string.Join("/", panels.Keys) + "]: ",
                string.Join(" ", panels.Keys));
            var res = doc.Editor.GetKeywords(opt);
            // Esc or any other non-OK result ends the command before the dialog is built.
            if (res.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
            string panel = panels[res.StringResult];

            // picking a command closes the hub and starts that command
            string cmd = null;
            // The dialog is modal, so the check below runs only after it closes. cmd stays null
            // when the dialog is closed with Esc or the close box.
            using (var form = Build(panel, c => cmd = c))
                Application.ShowModalDialog(form);
            // The leading underscore asks for the untranslated command name and the trailing space
            // acts as Enter. The string is queued to the document rather than run inside this
            // command.
            if (cmd != null)
                doc.SendStringToExecute("_" + cmd + " ", true, false, true);
        }

        /// <summary>
        /// Builds the dialog but does not show it: a grid with one button per command of the panel,
        /// followed by a hint row. pick receives the clicked button's command name, and the caller
        /// disposes the form.
        /// </summary>
        static Form Build(string panel, Action<string> pick)
        {
            var items = ArchRibbon.List.Where(i => i.Panel == panel).ToList();
            // The panel colour is used as the fill of every button glyph in this dialog.
            uint col = ArchRibbon.ColorOf(panel);

            var form = new Form
            {
                Text = Brand.Title("Nhóm lệnh - " + panel),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
                StartPosition = FormStartPosition.CenterScreen,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Font = new Font("Segoe UI", 9.5f),
                KeyPreview = true,
                Padding = new Padding(Dpi.Px(10))
            };
            // KeyPreview lets the form see Esc before the focused button does, so Esc closes the
            // dialog without picking anything.
            form.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) form.Close(); };

            var tips = new ToolTip();
            // More than ten commands use three columns, otherwise two. For example, 11 commands
            // fill four rows of three, and 10 commands fill five rows of two.
            int cols = items.Count > 10 ? 3 : 2;
            var grid = new TableLayoutPanel
            {
                ColumnCount = cols,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            for (int c = 0; c < cols; c++)
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            foreach (var it in items)
            {
                var b = new Button
                {
                    Text = "  " + it.Text.Replace("\n", " "),
                    TextAlign = ContentAlignment.MiddleLeft,
                    ImageAlign = ContentAlignment.MiddleLeft,
                    TextImageRelation = TextImageRelation.ImageBeforeText,
                    Image = Glyph(ArchRibbon.GlyphOf(it), col, Dpi.Px(24)),
                    Size = new Size(Dpi.Px(250), Dpi.Px(40)),
                    Margin = new Padding(Dpi.Px(3)),
                    FlatStyle = FlatStyle.System,
                    Padding = new Padding(Dpi.Px(6), 0, 0, 0)
                };
                b.FlatStyle = FlatStyle.Standard;
                // Copied per item so that each click handler passes its own command name.
                string cmd = it.Cmd;
                b.Click += (s, e) => { pick(cmd); form.Close(); };
                tips.SetToolTip(b, "Lệnh: " + it.Cmd);
                grid.Controls.Add(b);
            }

            // The hint row index is ceil(count / cols), the first row after the buttons. With 11
            // items in 3 columns, rows 0 to 3 hold buttons and the hint goes to row 4. With no
            // items it lands on row 0.
            var hint = new Label
            {
                Text = "Bấm một lệnh để chạy (Esc: đóng). Các lệnh này cũng có ở " +
                    "phần xổ của nhóm trên ribbon.",
                AutoSize = true,
                ForeColor = Color.FromArgb(110, 110, 110),
                Margin = new Padding(Dpi.Px(3), Dpi.Px(8), 0, 0)
            };
            // The hint sits on a row of its own below the buttons (Mono cannot place a spanning control in a half
            // full last row) and spans every column so its width does not stretch a single button column.
            grid.Controls.Add(hint, 0, (items.Count + cols - 1) / cols);
            grid.SetColumnSpan(hint, cols);
            form.Controls.Add(grid);
            return form;
        }

        /// <summary>
        /// Draws a size × size bitmap: a rounded square filled with argb, with g centred on it in
        /// white bold Arial.
        /// </summary>
        static Bitmap Glyph(string g, uint argb, int size)
        {
            var bmp = new Bitmap(size, size);
            using (var gr = Graphics.FromImage(bmp))
            using (var path = new GraphicsPath())
            {
                gr.SmoothingMode = SmoothingMode.AntiAlias;
                gr.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // Corner arcs have a diameter of size/3, and the far edges sit at size - 1 so the
                // outline stays inside the bitmap. At size 24 each corner arc spans 8 px.
                float r = size / 3f, s = size - 1;
                path.AddArc(0, 0, r, r, 180, 90);
                path.AddArc(s - r, 0, r, r, 270, 90);
                path.AddArc(s - r, s - r, r, r, 0, 90);
                path.AddArc(0, s - r, r, r, 90, 90);
                path.CloseFigure();
                using (var bg = new SolidBrush(Color.FromArgb((int)argb))) gr.FillPath(bg, path);
                // Text longer than one character gets a smaller font. At size 24 a single
                // character is 12 px tall, and two or more characters are 8.64 px.
                using (var fnt = new Font("Arial", size * (g.Length > 1 ? 0.36f : 0.5f),
                    FontStyle.Bold, GraphicsUnit.Pixel))
                using (var fmt = new StringFormat
                {
                    Alignment = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                })
                    gr.DrawString(g, fnt, Brushes.White,
                        new RectangleF(0, 1, size, size), fmt);
            }
            // The bitmap is returned undisposed because the button keeps it as its Image.
            return bmp;
        }
    }
}
