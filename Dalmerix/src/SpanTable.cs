/*
 * A panel that edits a list of span lengths in place, plus an optional second list kept the same
 * length, through a grid with one row per span and a bar of buttons. Each edit, add, insert or
 * delete changes the caller's lists directly, then redraws the grid through Rebuild and raises
 * Changed. Rebuild sets busy so that CommitCell ignores the grid events raised while rows are
 * being refilled. Value and Value2 return the lists as space-separated invariant-culture text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace TorvoLia
{
    /// <summary>Bảng nhịp gọn: cột khoảng cách hướng X + cột hướng Y (tùy chọn) + thêm/chèn/sửa/xóa trục.</summary>
    public class SpanTable : Panel
    {
        public readonly List<double> V;                 // khoảng nhịp hướng X
        /// <summary>
        /// Stays null unless a second list is passed to the constructor.
        /// </summary>
        public readonly List<double> V2 = null;         // khoảng nhịp hướng Y (null = chỉ 1 hướng)
        public event Action Changed;
        readonly bool numeric;
        readonly DataGridView g;
        bool busy = false;

        /// <summary>
        /// The "0.##" format drops trailing zeros, so 3600 gives "3600" and 1234.5 gives "1234.5".
        /// </summary>
        public string Value => string.Join(" ", V.Select(v => v.ToString("0.##", CultureInfo.InvariantCulture)));
        public string Value2 => V2 == null ? "" : string.Join(" ", V2.Select(v => v.ToString("0.##", CultureInfo.InvariantCulture)));

        /// <summary>
        /// Row i covers axis i to axis i+1, so n spans carry n+1 axis names.
        /// </summary>
        string AxName(int i) => numeric ? Views.AxisNum(i) : Views.AxisChu(i);
        /// <summary>
        /// Is -1 when no row is current, which each caller must check.
        /// </summary>
        int Sel => g.CurrentRow == null ? -1 : g.CurrentRow.Index;

        public SpanTable(List<double> vals, bool numeric) : this(vals, numeric, null, null) { }
        public SpanTable(List<double> vals, bool numeric, List<double> vals2, string head2)
        {
            // The list is stored as a reference, not copied, so the caller sees every change.
            V = vals; this.numeric = numeric;
            Height = Dpi.Px(236);
            Margin = new Padding(0);
            if (vals2 != null)
            {
                // Pads with zeros or trims until V2.Count equals V.Count, because later code
                // indexes V2 by V's row. For example, V with 3 items and V2 = [x] gives V2 = [x,
                // 0, 0].
                V2 = vals2;
                while (V2.Count < V.Count) V2.Add(0);
                while (V2.Count > V.Count) V2.RemoveAt(V2.Count - 1);
            }

            g = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = System.Drawing.SystemColors.Window,
                BorderStyle = BorderStyle.FixedSingle, EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize
            };
            g.RowTemplate.Height = Dpi.Px(24);

            // The label column is read-only and shaded. Fill weights shrink to make room when a
            // second column is present.
            g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Nhịp (trục – trục)", ReadOnly = true,
                FillWeight = V2 != null ? 36 : 55, SortMode = DataGridViewColumnSortMode.NotSortable });
            var cD = new DataGridViewTextBoxColumn { HeaderText = "Khoảng cách (mm)", FillWeight = V2 != null ? 32 : 45,
                SortMode = DataGridViewColumnSortMode.NotSortable };
            cD.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            cD.DefaultCellStyle.Font = new System.Drawing.Font("Consolas", 10f);
            g.Columns.Add(cD);
            if (V2 != null)
            {
                var cD2 = new DataGridViewTextBoxColumn { HeaderText = head2 ?? "", FillWeight = 32, SortMode = DataGridViewColumnSortMode.NotSortable };
                cD2.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                cD2.DefaultCellStyle.Font = new System.Drawing.Font("Consolas", 10f);
                g.Columns.Add(cD2);
            }
            g.Columns[0].DefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(245, 246, 247);

            g.CellEndEdit += (s, e) => CommitCell(e.RowIndex, e.ColumnIndex);
            // Math.Max(1, ...) sends a double-click on the label column to the distance cell.
            g.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) { g.CurrentCell = g.Rows[e.RowIndex].Cells[Math.Max(1, e.ColumnIndex)]; g.BeginEdit(true); } };
            // The Delete key is taken only outside edit mode, so Delete inside a cell still edits
            // its text.
            g.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete && !g.IsCurrentCellInEditMode) { Del(); e.Handled = true; } };

            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = Dpi.Px(36), WrapContents = false, Padding = new Padding(0, Dpi.Px(4), 0, 0) };
            Func<string, EventHandler, Button> btn = (t, h) =>
            {
                var b = new Button { Text = t, AutoSize = true, Height = Dpi.Px(28), Margin = new Padding(0, 0, Dpi.Px(6), 0) };
                b.Click += h; return b;
            };
            bar.Controls.Add(btn("+ Thêm trục", (s, e) => Add()));
            bar.Controls.Add(btn("Chèn trục", (s, e) => Insert()));
            bar.Controls.Add(btn("Sửa trục", (s, e) => EditSel()));
            bar.Controls.Add(btn("Xóa trục", (s, e) => Del()));

            Controls.Add(g); Controls.Add(bar);
            // Starts with the last span selected.
            Rebuild(V.Count - 1);
        }

        static string Fmt(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        void Rebuild(int sel)
        {
            busy = true;
            g.Rows.Clear();
            for (int i = 0; i < V.Count; i++)
            {
                // A zero in V2 is shown as a blank cell.
                if (V2 != null) g.Rows.Add(AxName(i) + " – " + AxName(i + 1), Fmt(V[i]), V2[i] > 0 ? Fmt(V2[i]) : "");
                else g.Rows.Add(AxName(i) + " – " + AxName(i + 1), Fmt(V[i]));
            }
            // The bounds check covers sel = -1 when V is empty.
            if (sel >= 0 && sel < g.Rows.Count) { g.CurrentCell = g.Rows[sel].Cells[1]; g.Rows[sel].Selected = true; }
            busy = false;
        }

        /// <summary>Cập nhật chỉ nhãn trục (khi đổi số/chữ) không động đến giá trị khoảng cách.</summary>
        public void Relabel()
        {
            // Rewrites only the label column, so values and the current selection are left alone.
            for (int i = 0; i < V.Count && i < g.Rows.Count; i++)
                g.Rows[i].Cells[0].Value = AxName(i) + " – " + AxName(i + 1);
        }

        void Fire() { if (Changed != null) Changed(); }

        void CommitCell(int r, int col)
        {
            // Skips events fired during Rebuild and for rows outside V.
            if (busy || r < 0 || r >= V.Count) return;
            double x;
            // Turns commas into dots so that "3600,5" parses as 3600.5 under the invariant
            // culture.
            string raw = Convert.ToString(g.Rows[r].Cells[col].Value).Replace(",", ".").Trim();
            bool ok = double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out x);
            if (col == 2 && V2 != null)
            {
                // In the second column, invalid or non-positive input resets the value to 0, which
                // shows as blank. Valid input is rounded to 2 decimals.
                V2[r] = ok && x > 0 ? Math.Round(x, 2) : 0;
                g.Rows[r].Cells[2].Value = V2[r] > 0 ? Fmt(V2[r]) : "";
            }
            else
            {
                // In the first column, invalid or non-positive input is rejected, and the old
                // value is written back into the cell.
                if (ok && x > 0) V[r] = Math.Round(x, 2);
                g.Rows[r].Cells[1].Value = Fmt(V[r]);
            }
            // Fires even when the input was rejected.
            Fire();
        }
        void EditSel()
        {
            // Uses the last row when none is selected and returns when the table is empty.
            int sel = Sel; if (sel < 0 && V.Count > 0) sel = V.Count - 1; if (sel < 0) return;
            g.Focus(); g.CurrentCell = g.Rows[sel].Cells[1]; g.BeginEdit(true);
        }
        /// <summary>
        /// The new span copies the last span, or 3600 if there is none. V2 copies its own last
        /// value, or 0.
        /// </summary>
        void Add() { V.Add(V.Count > 0 ? V[V.Count - 1] : 3600); if (V2 != null) V2.Add(V2.Count > 0 ? V2[V2.Count - 1] : 0); Rebuild(V.Count - 1); Fire(); }
        /// <summary>
        /// Inserts before the selection, or at 0, copying the value there. For example, V = [3000,
        /// 4000] with row 1 selected gives [3000, 4000, 4000], with row 1 selected.
        /// </summary>
        void Insert() { int sel = Math.Max(0, Sel); V.Insert(sel, V.Count > 0 ? V[Math.Min(sel, V.Count - 1)] : 3600); if (V2 != null) V2.Insert(sel, V2.Count > 0 ? V2[Math.Min(sel, V2.Count - 1)] : 0); Rebuild(sel); Fire(); }
        /// <summary>
        /// Afterward selects the row that moved into the gap, or the new last row. An emptied list
        /// gives -1, so nothing is selected.
        /// </summary>
        void Del() { int sel = Sel; if (sel < 0 || sel >= V.Count) return; V.RemoveAt(sel); if (V2 != null && sel < V2.Count) V2.RemoveAt(sel); Rebuild(Math.Min(sel, V.Count - 1)); Fire(); }
    }
}
