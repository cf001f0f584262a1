/*
 * Draws records as a scrolling grid of fixed square cells, using as many columns as the width
 * allows, with keyboard and mouse selection. A pixel scroll offset, top, is shared by the scroll
 * bar, the mouse wheel, Select and OnPaint. Relayout clamps it again whenever the items or the
 * size change. A selection change raises SelectionChanged, and a double-click on a cell raises
 * Accepted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorvoLia
{
    // Luoi thumbnail theo hang, cuon doc: them bao nhieu cung vua.
    public class KtThumbGrid : Control
    {
        public event EventHandler SelectionChanged, Accepted;

        /// <summary>
        /// Cell size is 150 logical pixels, scaled by Dpi.Px.
        /// </summary>
        private int CellW { get { return Dpi.Px(150); } }
        private int CellH { get { return Dpi.Px(150); } }
        private List<KtRec> items = new List<KtRec>();
        private int sel = -1;
        private int top;
        private readonly VScrollBar sb = new VScrollBar { Dock = DockStyle.Right };

        public KtThumbGrid()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            TabStop = true;
            BackColor = Color.White;
            Controls.Add(sb);
            sb.Scroll += delegate { top = sb.Value; Invalidate(); };
        }

        public List<KtRec> Items
        {
            get { return items; }
            // A null list becomes empty and the first item is selected. SelectionChanged fires
            // even if the selection index did not change.
            set { items = value ?? new List<KtRec>(); sel = items.Count > 0 ? 0 : -1; top = 0; Relayout(); Fire(SelectionChanged); }
        }

        public KtRec Selected { get { return sel >= 0 && sel < items.Count ? items[sel] : null; } }

        /// <summary>
        /// Counts the columns that fully fit beside the scroll bar, never fewer than one.
        /// </summary>
        private int Cols { get { return Math.Max(1, (Width - sb.Width) / CellW); } }

        private void Fire(EventHandler h) { if (h != null) h(this, EventArgs.Empty); }

        private void Relayout()
        {
            // Example: 10 items in 4 columns give (10+3)/4 = 3 rows and 450 px in total. With
            // Height 300 the bar is enabled and top is clamped to at most 150.
            int rows = (items.Count + Cols - 1) / Cols, total = rows * CellH;
            sb.Maximum = Math.Max(0, total);
            // With LargeChange equal to the view height, the highest value the user can drag to is
            // about total minus Height, which matches the clamp on top.
            sb.LargeChange = Math.Max(1, Height);
            sb.SmallChange = CellH / 3;
            sb.Enabled = total > Height;
            top = Math.Max(0, Math.Min(top, Math.Max(0, total - Height)));
            sb.Value = Math.Min(top, sb.Maximum);
            Invalidate();
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Delta is positive when the wheel rolls away, so one 120-unit notch scrolls up 120
            // px. top stays between 0 and Maximum - Height.
            top = Math.Max(0, Math.Min(Math.Max(0, sb.Maximum - Height), top - e.Delta));
            sb.Value = Math.Min(top, sb.Maximum);
            Invalidate();
        }

        private int HitIndex(Point p)
        {
            // The column comes from X alone and the row from Y plus the scroll offset. Points past
            // the last whole column or after the last item give -1.
            int c = p.X / CellW, r = (p.Y + top) / CellH;
            if (c >= Cols) return -1;
            int i = r * Cols + c;
            return i >= items.Count ? -1 : i;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            int i = HitIndex(e.Location);
            if (i >= 0) Select(i);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            int i = HitIndex(e.Location);
            if (i >= 0) { Select(i); Fire(Accepted); }
        }

        protected override bool IsInputKey(Keys k)
        {
            // Arrow keys are claimed so they reach OnKeyDown instead of moving focus.
            if (k == Keys.Up || k == Keys.Down || k == Keys.Left || k == Keys.Right) return true;
            return base.IsInputKey(k);
        }

        protected override void OnKeyDown(KeyEventArgs e) { Key(e.KeyCode); base.OnKeyDown(e); }

        public void Key(Keys k)
        {
            if (items.Count == 0) return;
            // With no selection, movement starts from the first item.
            int cols = Cols, i = Math.Max(0, sel);
            // Page Down and Page Up (Keys.Next and Keys.Prior) move by the number of whole rows
            // visible, e.g. 4 columns and 2 visible rows move 8 items.
            if (k == Keys.Right) i++;
            else if (k == Keys.Left) i--;
            else if (k == Keys.Down) i += cols;
            else if (k == Keys.Up) i -= cols;
            else if (k == Keys.Next) i += cols * Math.Max(1, Height / CellH);
            else if (k == Keys.Prior) i -= cols * Math.Max(1, Height / CellH);
            // The result is clamped, so moving past either end stops at the first or last item.
            Select(Math.Max(0, Math.Min(items.Count - 1, i)));
        }

        private void Select(int i)
        {
            // Selecting the current item again neither scrolls nor raises SelectionChanged.
            if (i == sel) return;
            sel = i;
            int row = (i / Cols) * CellH;
            // Scrolls just enough to show the whole row: a row above the view is aligned to the
            // top, and a row below it is aligned to the bottom.
            if (row < top) top = row;
            else if (row + CellH > top + Height) top = row + CellH - Height;
            sb.Value = Math.Max(0, Math.Min(top, sb.Maximum));
            Invalidate();
            Fire(SelectionChanged);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            int cols = Cols, firstRow = top / CellH;
            // One extra row is drawn so that a partly visible bottom row is painted.
            int lastRow = (top + Height) / CellH + 1;
            for (int r = firstRow; r <= lastRow; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    int i = r * cols + c;
                    // Ends this row at the last item; any later rows break at once.
                    if (i >= items.Count) break;
                    KtRec rc = items[i];
                    // Cells are inset 4 px on every side. The artwork area leaves 34 px at the
                    // bottom for a two-line title.
                    var cell = new Rectangle(c * CellW + Dpi.Px(4), r * CellH - top + Dpi.Px(4), CellW - Dpi.Px(8), CellH - Dpi.Px(8));
                    var art = new Rectangle(cell.X, cell.Y, cell.Width, cell.Height - Dpi.Px(34));
                    using (var b = new SolidBrush(KtAci.Dark)) g.FillRectangle(b, art);
                    KtBrowseForm.DrawScene(g, rc, new RectangleF(art.X + Dpi.Px(8), art.Y + Dpi.Px(8),
                        art.Width - Dpi.Px(16), art.Height - Dpi.Px(16)), Color.FromArgb(215, 220, 226), 1.0f);
                    {
                        // The badge joins a code for View values 1 to 3 with the Leaves count when
                        // that count lies between 1 and 98; with neither, nothing is drawn.
                        string badge = (rc.View == 1 ? "MB" : rc.View == 2 ? "MĐ" : rc.View == 3 ? "MC" : "")
                            + (rc.Leaves > 0 && rc.Leaves < 99 ? " · " + rc.Leaves + " cánh" : "");
                        if (badge != "") TextRenderer.DrawText(g, badge, Font, new Point(art.X + Dpi.Px(4), art.Y + Dpi.Px(3)), Color.FromArgb(255, 205, 120));
                        TextRenderer.DrawText(g, rc.Title, Font,
                            new Rectangle(cell.X, art.Bottom + Dpi.Px(2), cell.Width, Dpi.Px(32)),
                            ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
                        // The selected cell gets a 3 px outline.
                        if (i == sel)
                            using (var p = new Pen(Color.FromArgb(143, 93, 15), Dpi.Px(3))) g.DrawRectangle(p, cell);
                    }
                }
            }
        }
    }
}
