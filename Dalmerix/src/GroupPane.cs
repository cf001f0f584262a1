/*
 * Builds one scrollable tab of the group panel for a single ribbon group. Put adds or replaces a
 * dialog section, kept both by sort index and by case-insensitive dialog name. Each structural
 * change rebuilds the block of leftover command buttons and then calls Relayout. Relayout redraws
 * the stack in this order: banner, subclass Extra controls, a loading label while there is nothing
 * else, sections by ascending index, then the leftover block. A group command is leftover when no
 * placed dialog opens it according to DlgCmds and the subclass does not report it as Placed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace TorvoLia
{
    /// <summary>Một tab trong bảng nhóm: mỗi element là một khối (DlgSection), cả tab là một cuộn duy nhất. Lệnh không gắn với hộp thoại đã bày → "LỆNH KHÁC".</summary>
    internal class GroupPane : PaneBase
    {
        private readonly string group;
        /// <summary>
        /// Keyed by index, so Relayout draws sections in ascending index order whatever order Put
        /// received them in.
        /// </summary>
        private readonly SortedDictionary<int, DlgSection> secs = new SortedDictionary<int, DlgSection>();
        /// <summary>
        /// The same sections keyed by dialog name; its keys decide which commands MakeOthers treats
        /// as bound.
        /// </summary>
        private readonly Dictionary<string, DlgSection> byName = new Dictionary<string, DlgSection>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rebuilt only in the constructor and in Put; it may be an empty table but is never null.
        /// </summary>
        private Control others;

        /// <summary>
        /// Stays true until the first Put whose dialog is not Hidden.
        /// </summary>
        public bool Empty { get { return secs.Count == 0; } }

        public GroupPane(string g)
        {
            group = g;
            // byName is still empty here, so no command counts as bound and the heading reads
            // "LỆNH".
            others = MakeOthers();
            Relayout();
        }

        /// <summary>
        /// Returning null means no extra block and lets the loading label show when there are no
        /// sections.
        /// </summary>
        protected virtual IEnumerable<Control> Extra() { return null; }
        protected virtual bool Hidden(string dialog) { return false; }
        protected virtual bool Placed(string cmd) { return false; }

        /// <summary>
        /// Items on panel "KT" belong to group "Chung"; CmdButton maps "Chung" back to "KT" for the
        /// colour.
        /// </summary>
        private IEnumerable<ArchRibbon.Item> Items { get { return ArchRibbon.List.Where(i => (i.Panel == "KT" ? "Chung" : i.Panel) == group); } }

        internal PButton CmdButton(string cmd)
        {
            var it = ArchRibbon.List.FirstOrDefault(i => i.Cmd == cmd);
            // Label priority is ExtraLabel, then the ribbon text flattened to one line, then the
            // raw command name.
            string lbl; if (!ExtraLabel.TryGetValue(cmd, out lbl)) lbl = it != null ? it.Text.Replace("\n", " ") : cmd;
            // With no ribbon item the glyph is the first one or two characters, e.g. "GCH" gives
            // "GC" and "X" gives "X".
            string gl = it != null ? ArchRibbon.GlyphOf(it) : cmd.Substring(0, Math.Min(2, cmd.Length));
            string c = cmd;
            return B(lbl, cmd, ArchRibbon.ColorOf(group == "Chung" ? "KT" : group), gl, (s, e) => DtPalette.Run(c));
        }

        /// <summary>Các lệnh của nhóm không gắn với hộp thoại đã bày.</summary>
        private Control MakeOthers()
        {
            // A dialog name missing from DlgCmds, or mapped to an empty array, binds no command.
            var bound = new HashSet<string>(byName.Keys.SelectMany(k => { string[] a; return DlgCmds.TryGetValue(k, out a) ? (IEnumerable<string>)a : new string[0]; }), StringComparer.OrdinalIgnoreCase);
            var rest = Items.Where(i => !bound.Contains(i.Cmd) && !Placed(i.Cmd)).Select(i => i.Cmd).Distinct().ToList();
            var t = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill, Margin = new Padding(0) }; t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The empty table is still returned so Relayout can add others without a null check.
            if (rest.Count == 0) return t;
            // "LỆNH KHÁC" appears only when some placed dialog binds a command; the buttons go in
            // two columns.
            t.Controls.Add(Header(bound.Count > 0 && secs.Count > 0 ? "LỆNH KHÁC" : "LỆNH"), 0, 0); t.Controls.Add(Grid(rest.Select(CmdButton), 2), 0, 1); return t;
        }

        /// <summary>Tạo (hoặc thay) khối element.</summary>
        internal void Put(string dialog, int idx, object data)
        {
            if (Hidden(dialog)) return;
            // The section keeps its index and position, and no relayout happens.
            DlgSection old; if (byName.TryGetValue(dialog, out old) && old.SameShape(data)) { old.Update(data); return; }   // cùng kích thước → chỉ cập nhật
            var s = new DlgSection(this, dialog, data); DtPalette.HookFocus(s);
            // Removing by the old index lets a dialog move to a new idx without a duplicate;
            // others is rebuilt because the new name may bind commands.
            if (old != null) secs.Remove(old.Index); s.Index = idx; secs[idx] = s; byName[dialog] = s; others = MakeOthers(); Relayout();
        }

        protected void Relayout()
        {
            // Both the pane and the stack are suspended, so the clear and all re-adds give one
            // layout pass at ResumeLayout.
            SuspendLayout(); Stack.SuspendLayout(); Stack.Controls.Clear(); Stack.RowStyles.Clear(); Stack.RowCount = 0;
            Add(Banner(group));
            var ex = Extra(); if (ex != null) foreach (Control cx in ex) Add(cx);
            if (secs.Count == 0 && ex == null) Add(new Label { Text = "Đang đọc thông số các lệnh của nhóm " + group + "…", ForeColor = DtPalette.Dim, AutoSize = true, Margin = new Padding(6) });
            foreach (var s in secs.Values) Add(s);
            Add(others);
            Stack.ResumeLayout(); ResumeLayout();
            try { AutoScrollPosition = new Point(0, 0); } catch { }   // bày lại từ đầu khi chuyển nhóm / redraw, không kẹt ở vị trí cũ
        }

        /// <summary>Tiêu đề mục.</summary>
        internal Label Header(string title) { return new Label { Text = title, Font = DtPalette.FB, ForeColor = DtPalette.Fg, BackColor = DtPalette.Head, Height = 24, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0), Margin = new Padding(0, 8, 0, 4), AutoSize = false, Dock = DockStyle.Fill }; }

        /// <summary>Sắp nút theo lưới.</summary>
        internal TableLayoutPanel Grid(IEnumerable<PButton> btns, int cols)
        {
            var bl = btns.ToList();
            var tp = new TableLayoutPanel { ColumnCount = cols, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0), Dock = DockStyle.Fill };
            for (int c = 0; c < cols; c++) tp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / cols));
            // Rows round up: 5 buttons in 2 columns gives (5+1)/2 = 3 rows.
            int rowsN = (bl.Count + cols - 1) / cols;
            tp.RowCount = rowsN; for (int r = 0; r < rowsN; r++) tp.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            // Buttons fill row by row, so button 4 of 5 with 2 columns lands at column 0, row 2.
            for (int i = 0; i < bl.Count; i++) tp.Controls.Add(bl[i], i % cols, i / cols);
            return tp;
        }
        /// <summary>
        /// Exposes the inherited tooltip so other controls can attach tips to it.
        /// </summary>
        internal ToolTip Tips { get { return Tip; } }

        /// <summary>Element (hộp thoại) → các lệnh mở hộp thoại của nó.</summary>
        internal static readonly Dictionary<string, string[]> DlgCmds = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            {"kt_setup",new[]{"CHUAN"}},{"kt_netfix",new[]{"CNNET"}},{"kt_layerpick",new[]{"GLAY"}},
            {"kt_column",new[]{"COT","COTT"}},{"kt_axishead",new[]{"DTRUC"}},{"kt_dim",new[]{"DIMT"}},{"kt_cut",new[]{"CUA"}},{"kt6_code",new[]{"MCUA"}},
            {"kt_room",new[]{"PHONG"}},{"ktmb_floor2",new[]{"LSAN"}},{"ktmb_ceil",new[]{"TRAN"}},{"ktmb_wallfin",new[]{"OPLEN"}},{"kt_room_update",new[]{"CNPH"}},{"kt6_stair",new[]{"THANG"}},
            {"ktmb_matcat",new[]{"MCAT"}},{"ktmb_detail",new[]{"TCT"}},{"ktmb_wc",new[]{"CTWC"}},{"kt_plan",new[]{"DIMMB"}},{"kt_note",new[]{"GCH"}},{"kt6_symbol",new[]{"KH"}},
            {"kt7_dim",new[]{"SDIM"}},{"kt7_text",new[]{"STXT"}},{"ktkl_roomfin",new[]{"TSON"}},{"ktkl_extfin",new[]{"TNGOAI"}},{"kt6_schedule",new[]{"TKCUA"}},{"kt28_title",new string[0]},{"kt6_layout",new[]{"KTEN"}},{"kt6_audit",new[]{"KTRA"}},
        };
        /// <summary>
        /// Looked up before the ribbon text in CmdButton, so these labels take priority even when a
        /// ribbon item exists.
        /// </summary>
        private static readonly Dictionary<string, string> ExtraLabel = new Dictionary<string, string> { { "COTT", "Cột tại giao trục" }, { "TUONGT", "Dựng theo trục" } };   // hộp thoại ghép—Cmd không có trong ArchRibbon
    }
}
