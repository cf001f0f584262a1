/*
 * Base user control for palette panes: children are stacked in one auto-sizing column inside a
 * scrollable control, each added through Add as a new auto-size row. Subclasses build their
 * content in their constructors with Banner, Section, Buttons and B or Cmd, which style controls
 * with DtPalette colours and attach tooltips from ArchRibbon.Tips.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace TorvoLia
{
    /// <summary>Nền chung cho các pane trong DtPalette: cột xếp dọc, tiêu đề, nhóm nút.</summary>
    internal class PaneBase : UserControl
    {
        /// <summary>
        /// Single-column table that grows with its rows; it is docked to the top so AutoScroll on
        /// the pane can scroll it once it is taller than the pane.
        /// </summary>
        protected readonly TableLayoutPanel Stack;
        protected readonly ToolTip Tip = new ToolTip { AutoPopDelay = 15000, InitialDelay = 400 };

        public PaneBase()
        {
            BackColor = DtPalette.Bg;
            ForeColor = DtPalette.Fg;
            Font = DtPalette.F;
            AutoScroll = true;
            Stack = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1, Padding = new Padding(4, 4, 10, 8),
            };
            Stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Controls.Add(Stack);
        }

        protected Control Banner(string group)
        {
            // The "Chung" group takes the colour of the "KT" panel; every other group name is
            // looked up as it stands.
            Color back = Color.FromArgb((int)ArchRibbon.ColorOf(group == "Chung" ? "KT" : group));
            return new Label
            {
                Text = group.ToUpper(CultureInfo.GetCultureInfo("vi-VN")),
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                ForeColor = Color.White, BackColor = back, Height = 30,
                TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0),
                Margin = new Padding(0, 0, 0, 4), AutoSize = false,
            };
        }

        internal Control Content => Stack;

        /// <summary>
        /// Appends c as a new last row and stretches it across the column, so controls appear in
        /// the order Add is called.
        /// </summary>
        protected void Add(Control c)
        {
            c.Dock = DockStyle.Fill;
            Stack.RowCount += 1;
            Stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Stack.Controls.Add(c, 0, Stack.RowCount - 1);
        }

        protected void Section(string title)
        {
            Add(new Label
            {
                Text = title, Font = DtPalette.FB, ForeColor = DtPalette.Fg, BackColor = DtPalette.Head,
                Height = 24, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0),
                Margin = new Padding(0, 8, 0, 4), AutoSize = false,
            });
        }

        protected void Buttons(IEnumerable<PButton> btns, int cols)
        {
            var list = btns.ToList();
            // An empty list adds nothing, not even an empty grid.
            if (list.Count == 0) return;
            var grid = new TableLayoutPanel
            {
                ColumnCount = cols, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0),
            };
            for (int c = 0; c < cols; c++)
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / cols));
            // Ceiling division: 5 buttons in 2 columns need (5 + 1) / 2 = 3 rows, each a fixed 30
            // px high.
            int rows = (list.Count + cols - 1) / cols;
            grid.RowCount = rows;
            for (int r = 0; r < rows; r++)
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            for (int i = 0; i < list.Count; i++)
                grid.Controls.Add(list[i], i % cols, i / cols);
            Add(grid);
        }

        protected PButton B(string text, string cmd, uint color, string glyph, EventHandler click)
        {
            var b = new PButton { Text = text, Cmd = cmd, Tint = Color.FromArgb((int)color), Glyph = glyph };
            b.Click += click;
            // A command without an ArchRibbon tip gets a tooltip of only its text and command
            // name.
            if (ArchRibbon.Tips.TryGetValue(cmd, out var tip))
                Tip.SetToolTip(b, text + " (" + cmd + ")\n" + tip);
            else
                Tip.SetToolTip(b, text + " (" + cmd + ")");
            return b;
        }

        protected PButton Cmd(string text, string cmd, string panel)
        {
            var it = ArchRibbon.List.FirstOrDefault(i => i.Cmd == cmd);
            // Without a List entry the glyph is the first two characters of cmd, or the whole
            // command name if it is shorter.
            string glyph = it != null ? ArchRibbon.GlyphOf(it) : cmd.Substring(0, Math.Min(2, cmd.Length));
            return B(text, cmd, ArchRibbon.ColorOf(panel), glyph, (s, e) => DtPalette.Run(cmd));
        }
    }
}
