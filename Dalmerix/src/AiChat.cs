/*
 * Hosts the AI chat panel in one AutoCAD palette set, created lazily by Show. The palette and
 * panel are held in static fields. Most other members forward to the panel and do nothing, or
 * return "", until Show has created it. The first time the palette is ever opened it floats near
 * the right edge of the AutoCAD window, and a flag file in AiBridge.Dir marks that this placement
 * was done. Snap renders the panel to a PNG, growing it temporarily when it is small.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using DMH = Autodesk.AutoCAD.ApplicationServices.DocumentCollectionEventHandler;
using PS = Autodesk.AutoCAD.Windows.PaletteSet;

namespace TorvoLia
{
    /// <summary>Khung chat Trợ lý AI — palette trong AutoCAD: chat, đính kèm tệp, vùng khoanh.</summary>
    static class AiChat
    {
        internal static void Show()
        {
            // The palette, panel, event handler and first-run placement are set up once. Later
            // calls only make the palette visible and activate the panel.
            if (ps == null)
            {
                ps = new Autodesk.AutoCAD.Windows.PaletteSet("Dalmerix - Trợ lý AI", Id);
                ps.Style = Autodesk.AutoCAD.Windows.PaletteSetStyles.ShowPropertiesMenu
                         | Autodesk.AutoCAD.Windows.PaletteSetStyles.ShowCloseButton
                         | Autodesk.AutoCAD.Windows.PaletteSetStyles.ShowAutoHideButton;
                ps.MinimumSize = new Size(300, 320);
                ps.DockEnabled = Autodesk.AutoCAD.Windows.DockSides.Left | Autodesk.AutoCAD.Windows.DockSides.Right;
                panel = new AiChatPanel { Dock = DockStyle.Fill };
                ps.Add("Trợ lý AI", panel);
                // Registered only inside the creation branch, so one handler exists. Exceptions
                // from it are swallowed, and it reacts only while the palette is visible.
                AcApp.DocumentManager.DocumentActivated += delegate
                {
                    try { if (panel != null && ps.Visible) panel.DocChanged(); }
                    catch { }
                };
                // Lần đầu mở: cho palette nổi sẵn gần mép phải cửa sổ AutoCAD.
                string seen = Path.Combine(AiBridge.Dir, "chat_seen.flag");
                if (!File.Exists(seen))
                {
                    try
                    {
                        System.Windows.Point mw = AcApp.MainWindow.DeviceIndependentLocation;
                        System.Windows.Size mz = AcApp.MainWindow.DeviceIndependentSize;
                        ps.Dock = Autodesk.AutoCAD.Windows.DockSides.None;
                        // Height is the larger of 500 and 80% of the window height, so a 1000-high
                        // window gives 800. X leaves 470 px from the right edge, which is the 420
                        // width plus a 50 margin.
                        ps.Size = new Size(420, (int)Math.Max(500, mz.Height * 0.8));
                        ps.Location = new Point((int)(mw.X + mz.Width - 470), (int)(mw.Y + 90));
                    }
                    catch { }
                    // The flag is written even if positioning threw, so first-run placement is
                    // attempted once only.
                    try { Directory.CreateDirectory(AiBridge.Dir); File.WriteAllText(seen, "1"); }
                    catch { }
                }
            }
            ps.Visible = true;
            panel.Activate();
        }

        internal static void Keep(bool on)
        {
            // Writes KeepFocus only when it differs from the requested value.
            if (ps != null) { try { if (ps.KeepFocus != on) ps.KeepFocus = on; } catch { } }
        }

        internal static void Ask(string text)
        {
            if (panel != null) panel.AskText(text);
        }

        internal static void AttachFiles(IEnumerable<string> paths)
        {
            if (panel != null) panel.AddFiles(paths);
        }

        internal static string Draft(string op)
        {
            return panel != null ? panel.DraftPress(op) : "";
        }

        internal static string Quick(string label)
        {
            return panel != null ? panel.QuickPress(label) : "";
        }

        internal static string State()
        {
            return panel != null ? panel.StateText() : "";
        }

        /// <summary>
        /// Calls Show first so that panel is non-null before AddRegion.
        /// </summary>
        internal static void Region(double[] w)
        {
            Show();
            panel.AddRegion(w);
        }

        /// <summary>
        /// The fixed Guid is the palette set's identity inside AutoCAD and must stay the same from
        /// one session to the next.
        /// </summary>
        static readonly Guid Id = new Guid("8C1F4D2A-6B3E-4F7A-9D21-3E5B7A9C0F14");
        static PS ps;
        static AiChatPanel panel;
        static DMH chl;

        internal static void RefreshUi()
        {
            if (panel != null) panel.RefreshNow();
        }

        internal static void DocSync()
        {
            if (panel != null) panel.DocChanged();
        }

        internal static string AuditFix(string code)
        {
            return panel != null ? panel.AuditFixPress(code) : "";
        }

        /// <summary>Chụp toàn bộ panel ra tệp PNG (panel nhỏ thì tạm nới cỡ trước khi chụp).</summary>
        internal static void Snap(string path)
        {
            if (panel == null) return;
            // The bitmap is at least 420×700. For a 350×800 panel, w=420, h=800 and t is true.
            int w = Math.Max(420, panel.Width), h = Math.Max(700, panel.Height);
            // Only panels narrower than 380 or shorter than 600 are resized. A 400×650 panel is
            // captured as-is into the 420×700 bitmap.
            bool t = panel.Width < 380 || panel.Height < 600;
            if (t)
            {
                panel.Dock = DockStyle.None;
                panel.Size = new Size(w, h);
                panel.PerformLayout();
                // Pumps pending messages so the new size and layout are applied before capture.
                Application.DoEvents();
            }
            try
            {
                using (Bitmap bmp = new Bitmap(w, h))
                {
                    UiCmds.Snap(panel, bmp, new Rectangle(0, 0, w, h));
                    bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            finally { if (t) panel.Dock = DockStyle.Fill; }
        }
    }
}
