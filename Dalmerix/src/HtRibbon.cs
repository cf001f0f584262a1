/*
 * Builds the "Hạ Tầng" ribbon tab from the static item list, making one panel per distinct Panel
 * value. Commands listed in Big become large vertical buttons with two-line captions; the others
 * are stacked in row panels of up to three. Each button runs a RibCmd with the command name as its
 * parameter, uses an icon drawn by RibbonUi.Icon in the panel's colour, and has a tooltip taken
 * from ArchRibbon.Tips followed by the command name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Windows;
using System.Windows.Input;

namespace TorvoLia
{
    /// <summary>Tab ribbon Hạ tầng: cac nut lenh Thoat nuoc va Cong - Ho dao.</summary>
    public static class HtRibbon
    {
        static ArchRibbon.Item I(string panel, string text, string cmd, string glyph)
        {
            return new ArchRibbon.Item { Panel = panel, Text = text, Cmd = cmd, Short = glyph };
        }

        /// <summary>
        /// GroupBy keeps first-appearance order, so the order here sets both the panel order and
        /// the button order inside each panel.
        /// </summary>
        public static readonly ArchRibbon.Item[] List = new[]
        {
            I("Thoát nước", "Hố ga, cống (chọn loại)",  "CTHG",   "HG"),
            I("Thoát nước", "Hố ga thăm nước thải",     "HGTHAM", "HT"),
            I("Thoát nước", "Hố ga thu nước mưa",       "HGMUA",  "HM"),
            I("Thoát nước", "Rãnh có tấm đan",          "RANHDAN","R"),
            I("Cống - Hố đào", "Đế cống tròn BTCT",     "DECONG", "ĐC"),
            I("Cống - Hố đào", "Hố đào cống",           "HDCONG", "HĐ"),
            I("Cống - Hố đào", "Hố đào hố ga",          "HDHG",   "HĐ"),
        };

        /// <summary>
        /// Colours are ARGB values with full alpha, keyed by the exact panel title in List.
        /// </summary>
        static readonly Dictionary<string, uint> PanelColor = new Dictionary<string, uint>
        {
            {"Thoát nước", 0xFF1F7A8C},
            {"Cống - Hố đào", 0xFF6D4C41},
        };

        internal static uint ColorOf(string panel)
        {
            uint c;
            // Any panel without an entry falls back to a neutral grey.
            return PanelColor.TryGetValue(panel, out c) ? c : 0xFF5A6773;
        }

        internal static string TipOf(string cmd)
        {
            string t;
            // A command without a tip yields "", so its Description begins with the newline before
            // "Lệnh:".
            return ArchRibbon.Tips.TryGetValue(cmd, out t) ? t : "";
        }

        static RibbonButton Btn(ArchRibbon.Item it)
        {
            bool big = Big.ContainsKey(it.Cmd);
            uint col = ColorOf(it.Panel);
            RibbonButton b = new RibbonButton
            {
                Text = big ? Big[it.Cmd] : it.Text,
                ShowText = true,
                Size = big ? RibbonItemSize.Large : RibbonItemSize.Standard,
                Orientation = big ? System.Windows.Controls.Orientation.Vertical : System.Windows.Controls.Orientation.Horizontal,
                CommandParameter = it.Cmd,
                CommandHandler = new RibCmd(),
                Id = "VNM_HT_" + it.Cmd,
                Description = TipOf(it.Cmd) + "\nLệnh: " + it.Cmd
            };
            // If drawing an icon throws, the button stays text-only and the error is logged, so
            // one bad glyph does not stop the tab from being built.
            try
            {
                b.Image = RibbonUi.Icon(it.Short, col, 16);
                // Only large buttons get a 32-pixel image; small ones use the 16-pixel image
                // alone.
                if (big) b.LargeImage = RibbonUi.Icon(it.Short, col, 32);
                b.ShowImage = true;
            }
            catch (Exception ex) { b.ShowImage = false; RibbonUi.Log("HT icon " + it.Cmd + ": " + ex.Message); }
            return b;
        }

        public static RibbonTab Tab()
        {
            RibbonTab tab = new RibbonTab { Title = "Hạ Tầng", Id = "VNM_TAB_HT" };
            foreach (IGrouping<string, ArchRibbon.Item> g in List.GroupBy(i => i.Panel))
            {
                RibbonPanelSource src = new RibbonPanelSource
                {
                    Title = g.Key.ToUpper(CultureInfo.GetCultureInfo("vi-VN"))
                };
                // nut nho: xep chong toi da 3 nut trong mot RibbonRowPanel
                List<ArchRibbon.Item> small = new List<ArchRibbon.Item>();
                // Chunks the pending small buttons by three. For example, "Thoát nước" holds CTHG
                // (large) followed by HGTHAM, HGMUA and RANHDAN, which form a single stacked row
                // of three; "Cống - Hố đào" gets DECONG followed by a row of two.
                Action flushSmall = () =>
                {
                    for (int k = 0; k < small.Count; k += 3)
                    {
                        RibbonRowPanel row = new RibbonRowPanel();
                        for (int m = k; m < Math.Min(k + 3, small.Count); m++)
                        {
                            // A row break before each button after the first in a chunk is what
                            // stacks them vertically instead of side by side.
                            if (m > k) row.Items.Add(new RibbonRowBreak());
                            row.Items.Add(Btn(small[m]));
                        }
                        src.Items.Add(row);
                    }
                    small.Clear();
                };
                foreach (ArchRibbon.Item it in g)
                {
                    // Flushing before adding a large button keeps the buttons in their List order
                    // around it.
                    if (Big.ContainsKey(it.Cmd)) { flushSmall(); src.Items.Add(Btn(it)); }
                    else small.Add(it);
                }
                // Emits any small buttons left after the last large one.
                flushSmall();
                tab.Panels.Add(new RibbonPanel { Source = src });
            }
            return tab;
        }

        // Nut lon: ten hien thi 2 dong.
        static readonly Dictionary<string, string> Big = new Dictionary<string, string>
        {
            {"CTHG",    "Hố ga\ncống"},
            {"DECONG",  "Đế cống\ntròn"},
        };
    }
}
