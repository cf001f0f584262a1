/*
 * Runs a modal editor for the project's foundation or structural items, limited to the type keys
 * chosen by the beams flag, with a list on the left, editable properties in the middle and a live
 * preview on the right. Edits go straight into the shared Project, and the busy flag stops control
 * events from writing back while the code itself is filling controls. Counts of items placed on
 * the drawing come from the counts dictionary and the strips list. Drawing and export buttons do
 * not act here: they set Act, or BatchIds with Act "ctn", then close, and the caller reads those
 * fields together with Discard.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TorvoLia
{
    public class MainForm : Form
    {
        /// <summary>
        /// Results read by the caller after closing. Act is the chosen action key, or null for a
        /// plain close. Discard is set by the undo-changes button.
        /// </summary>
        public string Act; public bool Discard;
        readonly Project prj;
        /// <summary>
        /// Placed block counts keyed by upper-case item name. Placed looks names up with
        /// ToUpperInvariant, so keys that are not upper case are never found.
        /// </summary>
        readonly Dictionary<string, int> counts;
        /// <summary>
        /// Placed strips on the drawing. Placed and RefreshPreview sort them by Spans and Panel to
        /// count beam, panel and linear items.
        /// </summary>
        readonly List<StripInst> strips;
        readonly string[] TypeKeys;
        readonly bool beams;
        ComboBox cboType, cboView;
        ListBox lst;
        TextBox txtName;
        NumericUpDown numQty;
        CheckBox chkAuto;
        Label lblPlaced, lblInfo, lblWarn;
        TableLayoutPanel fields;
        Preview pv;
        Button bAdd;
        string curType;
        /// <summary>
        /// Set while the code fills controls, so that their change events return early instead of
        /// writing half-loaded values into the item or rebuilding the preview.
        /// </summary>
        bool busy;
        public List<string> BatchIds = new List<string>();
        /// <summary>
        /// Filled by FieldGen.Build in ShowItem with one entry per schema key. PvApply uses it to
        /// route preview edits through the matching NumericUpDown.
        /// </summary>
        readonly Dictionary<string, Control> fieldCtl = new Dictionary<string, Control>();

        /// <summary>
        /// Every title assignment, including the ones in the constructor and Settings, passes
        /// through Brand.Title.
        /// </summary>
        public override string Text { get => base.Text; set => base.Text = Brand.Title(value); }

        public MainForm(Project prj, Dictionary<string, int> counts, List<StripInst> strips)
            : this(prj, counts, strips, false) { }

        public MainForm(Project prj, Dictionary<string, int> counts, List<StripInst> strips, bool beams)
        {
            this.beams = beams;
            // The beams flag picks the set of type keys. The type combo, the pool in PickMany and
            // the starting type are all built from this array.
            TypeKeys = Defs.PartTypes(beams);
            var mode = Ctx.Mode(beams);
            // The mode object stays alive while the form is open and is disposed only when the
            // form closes.
            FormClosed += (s, e) => mode.Dispose();
            this.prj = prj; this.counts = counts; this.strips = strips;
            AutoScaleMode = AutoScaleMode.None;
            Text = PartTitle() + Ctx.GS("name");
            Font = new Font("Segoe UI", 9);
            Size = new Size(Dpi.Px(1200), Dpi.Px(780));
            MinimumSize = new Size(Dpi.Px(940), Dpi.Px(580));
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            KeyPreview = true;
            // Opens on the current item's type when that type belongs to this form. Otherwise it
            // opens on the first key, and Cur will then be null until SwitchType picks an item.
            curType = prj.Current != null && TypeKeys.Contains(prj.Current.Type) ? prj.Current.Type : TypeKeys[0];

            // ---------- Right: preview ----------
            var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Dpi.Px(8)) };
            // The preview pulls its parameter list lazily: the schema fields of the current item
            // (missing numbers read as 0) plus the project-wide globals. It returns null when no
            // item of the shown type is selected.
            pv = new Preview { Dock = DockStyle.Fill, Params = () =>
            {
                var it = Cur;
                if (it == null) return null;
                var list = PvParam.FromSchema(Defs.Sch(it.Type),
                    k => it.P.ContainsKey(k) ? it.P[k] : 0,
                    k => it.TS(k));
                list.AddRange(PvParam.Globals(prj));
                return list;
            }, Apply = PvApply };
            var vbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = Dpi.Px(34), WrapContents = false };
            cboView = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.Px(170) };
            cboView.Items.AddRange(new object[] { "Mặt bằng", "Mặt cắt 1-1", "Mặt cắt 2-2", "Thống kê thép" });
            // Starts on the second view for foundations and the first for beams. SyncViewList may
            // later replace the entries with the titles of the real views.
            cboView.SelectedIndex = beams ? 0 : 1;
            cboView.SelectedIndexChanged += (s, e) => { if (!busy) RefreshPreview(); };
            vbar.Controls.Add(new Label { Text = "Xem trước:", AutoSize = true, Margin = new Padding(0, Dpi.Px(7), 4, 0) });
            vbar.Controls.Add(cboView);
            vbar.Controls.Add(new Label
            {
                Text = "Lăn chuột: phóng to · Kéo: di chuyển · Nhấp đúp: toàn cảnh",
                AutoSize = true, ForeColor = Color.Gray,
                Margin = new Padding(Dpi.Px(12), Dpi.Px(7), 0, 0)
            });
            lblInfo = new Label { Dock = DockStyle.Bottom, Height = Dpi.Px(40), TextAlign = ContentAlignment.MiddleLeft };
            lblWarn = new Label { Dock = DockStyle.Bottom, Height = Dpi.Px(38), ForeColor = Color.FromArgb(170, 60, 20) };
            // WinForms docks controls from the last added to the first. The Fill preview is added
            // first so that the toolbar and the two bottom labels claim their edges before it
            // takes the remaining space.
            right.Controls.Add(pv);
            right.Controls.Add(vbar);
            right.Controls.Add(lblWarn);
            right.Controls.Add(lblInfo);

            // ---------- Middle: properties ----------
            var mid = new Panel { Dock = DockStyle.Left, Width = Dpi.Px(380),
                Padding = new Padding(Dpi.Px(8), Dpi.Px(8), Dpi.Px(4), Dpi.Px(8)) };
            var tbar = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2,
                Padding = new Padding(0, 0, 0, Dpi.Px(6))
            };
            tbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            txtName = new TextBox { Font = new Font("Segoe UI", 12, FontStyle.Bold), Width = Dpi.Px(170) };
            txtName.TextChanged += (s, e) =>
            {
                if (busy || Cur == null) return;
                // An empty name after SafeName is ignored rather than stored, so clearing the box
                // leaves the previous name on the item.
                string nm = Acad.SafeName(txtName.Text);
                if (nm == "") return;
                Cur.Name = nm; RefreshList(); RefreshPreview();
            };
            chkAuto = new CheckBox { Text = "Đếm số lượng theo bản vẽ", AutoSize = true, Margin = new Padding(0, Dpi.Px(6), 0, 0) };
            // Switching to automatic quantity changes whether the quantity box is enabled and
            // which count the list and preview show, so all three are refreshed.
            chkAuto.CheckedChanged += (s, e) => { if (busy || Cur == null) return; Cur.QtyAuto = chkAuto.Checked; UpdateQtyUi(); RefreshList(); RefreshPreview(); };
            // The range is 0 to 100000. ShowItem clamps stored quantities into it before
            // assigning, because an out-of-range Value would throw.
            numQty = new NumericUpDown { Minimum = 0, Maximum = 100000, Width = Dpi.Px(80), TextAlign = HorizontalAlignment.Right };
            numQty.ValueChanged += (s, e) => { if (busy || Cur == null) return; Cur.Qty = (int)numQty.Value; RefreshList(); RefreshPreview(); };
            lblPlaced = new Label { AutoSize = true, ForeColor = Color.FromArgb(143, 93, 15), Margin = new Padding(0, Dpi.Px(2), 0, Dpi.Px(4)) };
            tbar.Controls.Add(new Label { Text = "Tên:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
            tbar.Controls.Add(txtName, 1, 0);
            tbar.Controls.Add(chkAuto, 0, 1); tbar.SetColumnSpan(chkAuto, 2);
            tbar.Controls.Add(lblPlaced, 0, 2); tbar.SetColumnSpan(lblPlaced, 2);
            tbar.Controls.Add(new Label { Text = "Số cấu kiện giống nhau:", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 3);
            tbar.Controls.Add(numQty, 1, 3);
            var midScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            fields = new TableLayoutPanel
            {
                ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top, Padding = new Padding(0, 0, Dpi.Px(14), 0)
            };
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            midScroll.Controls.Add(fields);
            mid.Controls.Add(midScroll);
            mid.Controls.Add(tbar);

            // ---------- Left: list + actions ----------
            var left = new Panel { Dock = DockStyle.Left, Width = Dpi.Px(230), Padding = new Padding(Dpi.Px(8)) };
            var ltop = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
            ltop.Controls.Add(new Label
            {
                Text = beams ? "LOẠI CẤU KIỆN" : "LOẠI MÓNG",
                AutoSize = true, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Color.DimGray,
                Margin = new Padding(0, 0, 0, 2)
            });
            cboType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10) };
            foreach (var k in TypeKeys) cboType.Items.Add(Defs.Label[k]);
            cboType.SelectedIndex = Array.IndexOf(TypeKeys, curType);
            cboType.SelectedIndexChanged += (s, e) => { if (busy) return; SwitchType(TypeKeys[cboType.SelectedIndex]); };
            ltop.Controls.Add(cboType);
            ltop.Controls.Add(new Label
            {
                Text = "DANH SÁCH",
                AutoSize = true, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Color.DimGray,
                Margin = new Padding(0, Dpi.Px(10), 0, 2)
            });
            lst = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, Font = new Font("Segoe UI", 10) };
            lst.SelectedIndexChanged += (s, e) =>
            {
                if (busy) return;
                var shown = ShownItems();
                // List rows are built from ShownItems in the same order, so the row index maps
                // straight to the item. The bounds check covers a selection of -1 or a list that
                // is out of date.
                if (lst.SelectedIndex >= 0 && lst.SelectedIndex < shown.Count) { prj.Sel = shown[lst.SelectedIndex].Id; ShowItem(); }
            };
            var bbot = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = Dpi.Px(180), ColumnCount = 2, RowCount = 5 };
            bbot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            bbot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // The add button's text is rewritten by SwitchType with the current type's label. It
            // is kept in a field for that reason.
            bAdd = Btn("+ Thêm", (s, e) => AddItem()); bbot.Controls.Add(bAdd, 0, 0); bbot.SetColumnSpan(bAdd, 2);
            bbot.Controls.Add(Btn("Nhân bản", (s, e) => Dup()), 0, 1);
            bbot.Controls.Add(Btn("Xóa", (s, e) => Del()), 1, 1);
            bbot.Controls.Add(Btn("Lưu mẫu…", (s, e) => SavePreset()), 0, 2);
            bbot.Controls.Add(Btn("Lấy mẫu…", (s, e) => LoadPreset()), 1, 2);
            bbot.Controls.Add(Btn("Xuất dự án…", (s, e) => ExportPrj()), 0, 3);
            bbot.Controls.Add(Btn("Nhập dự án…", (s, e) => ImportPrj()), 1, 3);
            Button bs = Btn("Thông số chung…", (s, e) => Settings());
            bbot.Controls.Add(bs, 0, 4); bbot.SetColumnSpan(bs, 2);
            left.Controls.Add(lst);
            left.Controls.Add(bbot);
            left.Controls.Add(ltop);

            var bot = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = Dpi.Px(52), FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(Dpi.Px(8)) };
            // Closing with Act null tells the caller that no drawing action was chosen. Escape,
            // handled below, closes the same way.
            bot.Controls.Add(Btn("Đóng", (s, e) => { Act = null; Close(); }, 90));
            bot.Controls.Add(Btn("Hủy thay đổi", (s, e) => { Discard = true; Close(); }, 120));
            var bStat = Btn("Thống kê → Excel", (s, e) => Go("kl"), 160);
            bStat.BackColor = Color.FromArgb(143, 93, 15); bStat.ForeColor = Color.White; bStat.FlatStyle = FlatStyle.Flat;
            bot.Controls.Add(bStat);
            // The grid button appears for foundations or the body context. The quick beam-plan
            // button appears only in the beam editor outside that context.
            if (!beams || Ctx.Body)
            {
                bot.Controls.Add(Btn("Vẽ lưới trục", (s, e) => Go("luoi"), 120));
            }
            else
            {
                bot.Controls.Add(Btn("Vẽ nhanh mặt bằng dầm", (s, e) => Go("mbd"), 190));
            }
            bot.Controls.Add(Btn("Đặt lên bản vẽ", (s, e) => Go("dat"), 150));
            bot.Controls.Add(Btn(Ctx.Body ? "Vẽ chi tiết" : beams ? "Vẽ chi tiết dầm" : "Vẽ chi tiết móng", (s, e) => Go("ct"), 150));
            bot.Controls.Add(Btn(Ctx.Body ? "Vẽ nhiều cấu kiện…" : beams ? "Vẽ nhiều dầm…" : "Vẽ nhiều móng…", (s, e) => PickMany(), 150));

            // The bottom bar is added last, so it docks first and spans the full width. The left
            // and middle panels then take their widths, and the right panel fills what is left.
            Controls.Add(right);
            Controls.Add(mid);
            Controls.Add(left);
            Controls.Add(bot);
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
            // Runs last because it needs bAdd, the list, the fields panel and the preview to
            // exist. It selects an item of the starting type and fills every panel.
            SwitchType(curType);
        }

        /// <summary>
        /// Lower-cases the leading type words of a label so that it can be embedded mid-sentence in
        /// button texts and messages. Text that matches none of the listed words is returned
        /// unchanged.
        /// </summary>
        static string Lower(string s)
        {
            return s.Replace("Móng", "móng").Replace("Giằng", "giằng").Replace("Cọc", "cọc")
                .Replace("Dầm", "dầm").Replace("Cột", "cột").Replace("Sàn", "sàn")
                .Replace("Vách", "vách").Replace("Lanh tô", "lanh tô").Replace("Ô văng", "ô văng")
                .Replace("Thang bộ", "thang bộ");
        }

        string PartTitle()
        {
            if (Ctx.Body) return "Kết cấu thân — ";
            return beams ? "Dầm — " : "Móng — ";
        }

        /// <summary>
        /// Returns the project's current item only when its type matches the shown type. Every
        /// editing path therefore treats an item of another type as no selection.
        /// </summary>
        Mong Cur { get { var it = prj.Current; return it != null && it.Type == curType ? it : null; } }
        List<Mong> ShownItems() { return prj.Items.Where(i => i.Type == curType).ToList(); }

        /// <summary>
        /// A width of 0 makes the button fill its table cell. A positive width gives a fixed button
        /// scaled by Dpi.Px, as used in the right-to-left bottom bar.
        /// </summary>
        static Button Btn(string t, EventHandler h, int w = 0)
        {
            var b = new Button
            {
                Text = t, Dock = w == 0 ? DockStyle.Fill : DockStyle.None,
                Height = Dpi.Px(30), Margin = new Padding(2)
            };
            if (w > 0) b.Width = Dpi.Px(w);
            b.Click += h; return b;
        }

        void PickMany()
        {
            // The pool covers every item of any type this form handles, not only the shown type.
            // An empty pool stops with a message before the dialog opens.
            var pool = prj.Items.Where(i => TypeKeys.Contains(i.Type)).ToList();
            if (pool.Count == 0) { MessageBox.Show(this, Ctx.Body ? "Chưa có cấu kiện nào." : beams ? "Chưa có dầm nào." : "Chưa có móng nào.", Text); return; }
            using (var f = new PickForm(pool, Ctx.Body ? "Vẽ chi tiết nhiều cấu kiện" : beams ? "Vẽ chi tiết nhiều dầm" : "Vẽ chi tiết nhiều móng", Cur))
            {
                if (f.ShowDialog(this) != DialogResult.OK || f.Chosen.Count == 0) return;
                // The chosen ids go to the caller through BatchIds, and Act "ctn" marks the batch
                // detail action.
                BatchIds = f.Chosen.Select(i => i.Id).ToList();
                Act = "ctn";
                Close();
            }
        }

        void Go(string act)
        {
            // The grid, statistics and beam-plan actions work without a selected item. Every other
            // action needs one.
            if (Cur == null && act != "luoi" && act != "kl" && act != "mbd")
            { MessageBox.Show(this, "Chưa có " + Lower(Defs.Label[curType]) + " nào. Bấm \"+ Thêm\" để tạo.", Text); return; }
            if (act == "dat" && curType == "cocbt")
            {
                MessageBox.Show(this, "Cọc BTCT không đặt trực tiếp lên bản vẽ: số cọc lấy theo tổng số cọc trong các đài cọc cùng cạnh cọc (hoặc nhập tay).", Text);
                return;
            }
            Act = act; Close();
        }

        // ---------------------------------------------------------- LIST / SELECTION

        void SwitchType(string t)
        {
            curType = t; bAdd.Text = "+ Thêm " + Lower(Defs.Label[t]);
            var its = ShownItems();
            // Keeps the current selection if it already has the new type. Otherwise it selects the
            // first item of that type, and if there is none it leaves Sel as it was, so Cur stays
            // null and ShowItem shows the empty state.
            if (Cur == null) prj.Sel = its.Count > 0 ? its[0].Id : prj.Sel;
            RefreshList(); ShowItem();
        }

        int Placed(Mong it)
        {
            // For this pile type the placed count is the total number of piles in pile-cap items
            // of shape 0 whose Dc is within 1 of this item's D. For example, 3 placed caps of 4
            // piles each give 3 × 4 = 12.
            if (it.Type == "cocbt")
            {
                // Each cap's block count is looked up by its original name if set, else its name,
                // upper-cased. CountFor turns that count into the cap count, and PilePos gives the
                // piles per cap.
                return prj.Items.Where(m => m.Type == "coc" && m.P["shape"] == 0 && Math.Abs(m.P["Dc"] - it.P["D"]) < 1)
                    .Sum(m => { int c; counts.TryGetValue((m.OrigName ?? m.Name).ToUpperInvariant(), out c); return m.CountFor(c) * Calc.PilePos(m.P).Count; });
            }
            // Beam, panel and linear items count the strips whose name matches case-insensitively.
            // They are told apart by whether Spans is set and by the Panel flag.
            if (Defs.IsBeam(it.Type))
                return strips.Count(s => s.Spans != null && string.Equals(s.Name, it.OrigName ?? it.Name, StringComparison.OrdinalIgnoreCase));
            if (Defs.IsPanel(it.Type))
                return strips.Count(s => s.Panel && string.Equals(s.Name, it.OrigName ?? it.Name, StringComparison.OrdinalIgnoreCase));
            if (Defs.IsLinear(it.Type))
                return strips.Count(s => s.Spans == null && !s.Panel && string.Equals(s.Name, it.OrigName ?? it.Name, StringComparison.OrdinalIgnoreCase));
            // Any other type uses the block count from the drawing, which is 0 when the name is
            // absent.
            int c0; counts.TryGetValue((it.OrigName ?? it.Name).ToUpperInvariant(), out c0); return c0;
        }

        void RefreshList()
        {
            // The flag keeps the SelectedIndexChanged raised by Clear and by the reselection below
            // from changing prj.Sel or rebuilding the properties.
            busy = true;
            var its = ShownItems(); var cur = Cur;
            lst.BeginUpdate();
            lst.Items.Clear();
            foreach (var it in its)
            {
                int pl = Placed(it);
                // Each row shows the name and the effective count from CountFor. The drawing
                // marker is added only when the quantity is automatic and at least one is placed.
                lst.Items.Add(it.Name + "    × " + it.CountFor(pl) + (it.QtyAuto && pl > 0 ? "  (bản vẽ)" : ""));
            }
            lst.EndUpdate();
            int ix = cur == null ? -1 : its.IndexOf(cur);
            if (ix >= 0) lst.SelectedIndex = ix;
            busy = false;
        }

        void UpdateQtyUi()
        {
            var it = Cur; if (it == null) return;
            int pl = Placed(it);
            // The manual quantity stays editable unless it is overridden, that is, when automatic
            // counting is on and the drawing has at least one placed.
            numQty.Enabled = !it.QtyAuto || pl <= 0;
            if (it.Type == "cocbt")
            {
                lblPlaced.Text = pl > 0
                    ? "Các đài cọc cạnh " + Calc.I(it.P["D"]) + " có tổng " + pl + " cọc." + (it.QtyAuto ? " Thống kê theo số này." : " Đang dùng số nhập tay.")
                    : "Chưa có đài cọc cạnh " + Calc.I(it.P["D"]) + ": thống kê theo số nhập tay.";
            }
            else
                lblPlaced.Text = pl > 0
                    ? "Trên bản vẽ đang có " + pl + (Defs.IsLinear(it.Type) ? " đoạn."
                        : Defs.IsPanel(it.Type) ? " ô sàn."
                        : Defs.IsBeam(it.Type) ? " dầm."
                        : " " + Lower(Defs.Label[it.Type]) + ".") + (it.QtyAuto ? " Thống kê theo số này." : " Đang dùng số nhập tay.")
                    : "Chưa đặt trên bản vẽ: thống kê theo số nhập tay.";
        }

        // ---------------------------------------------------------- PROPERTIES

        void ShowItem()
        {
            var it = Cur;
            // The flag is held while the name, checkbox, quantity and generated fields are filled,
            // so their handlers and the setters passed to FieldGen skip refreshing. A single
            // RefreshPreview runs at the end.
            busy = true;
            bool on = it != null;
            txtName.Enabled = on; chkAuto.Enabled = on; numQty.Enabled = on;
            if (!on)
            {
                txtName.Text = "";
                fields.Controls.Clear();
                // With no item of the shown type, the fields are cleared and the preview drawing
                // is set to null, so the preview panel is empty.
                lblPlaced.Text = "Chưa có " + Lower(Defs.Label[curType]) + ". Bấm \"+ Thêm\".";
                pv.D = null; pv.Invalidate(); lblInfo.Text = ""; lblWarn.Text = "";
                busy = false; return;
            }
            txtName.Text = it.Name;
            chkAuto.Checked = it.QtyAuto;
            // Clamps into the box's range. A stored 150000 shows as 100000, and a negative value
            // shows as 0.
            numQty.Value = Math.Min(100000, Math.Max(0, it.Qty));
            UpdateQtyUi();
            FieldGen.Build(fields, Defs.Sch(it.Type),
                k => it.P[k],
                (k, v) => { it.P[k] = v; if (!busy) RefreshPreview(); },
                k => it.TS(k),
                (k, v) => { it.T[k] = v; Calc.SyncSpans(it); if (!busy) RefreshPreview(); },
                fieldCtl);
            busy = false;
            RefreshPreview();
        }

        /// <summary>
        /// Applies a value edited on the preview. It returns null on success or a message to show.
        /// Global parameters are tried first, then span entries, then schema fields.
        /// </summary>
        string PvApply(PvParam p, double v)
        {
            Mong it = Cur;
            if (it == null || p == null) return "Chưa chọn cấu kiện.";
            string gerr = PvParam.SetGlobal(prj, p, v);
            // SetGlobal returns an empty string when the parameter is not global. Processing then
            // continues below. Null means the global was applied and the preview is refreshed. Any
            // other text is an error passed back.
            if (gerr != "") { if (gerr == null) RefreshPreview(); return gerr; }
            string key; int span;
            if (PvParam.SpanKey(p.Key, out key, out span))
            {
                // A span parameter rewrites one entry of the span list text. ShowItem then
                // rebuilds the fields, so the text box shows the new list.
                it.T[key] = PvParam.SpansWith(it.TS(key), span, v);
                Calc.SyncSpans(it); ShowItem();
                return null;
            }
            Control c;
            if (!fieldCtl.TryGetValue(p.Key, out c)) return "Thông số này không sửa được ở đây.";
            var n = c as NumericUpDown;
            if (n == null) return "Thông số này không sửa được ở đây.";
            // Values in metres are rounded to 3 decimals and all others to whole numbers. For
            // example, 2.34567 m becomes 2.346 and 412.6 becomes 413. Math.Round rounds halves to
            // even, so 412.5 becomes 412.
            decimal dv = (decimal)(p.Unit == "m" ? Math.Round(v, 3) : Math.Round(v));
            if (dv < n.Minimum || dv > n.Maximum) return "Giá trị ngoài giới hạn của ô.";
            // Setting the box's Value lets the field's own change handler write the number into
            // the item, so the item and the control stay in step.
            n.Value = dv;
            RefreshPreview();
            return null;
        }

        internal Preview TestPreview { get { return pv; } }
        /// <summary>
        /// Returns NaN when there is no current item or the key is missing from its numbers.
        /// </summary>
        internal double TestValue(string k) { var it = Cur; return it != null && it.P.ContainsKey(k) ? it.P[k] : double.NaN; }

        void RefreshPreview()
        {
            Mong it = Cur;
            if (it == null) return;
            try
            {
                // Starts from the effective count. A positive linear count from LinearMode
                // replaces it. An automatically counted placed "giang" item is drawn and totalled
                // as one.
                int cnt = it.CountFor(Placed(it));
                int lins;
                Cmds.LinearMode(it, strips, out lins);
                if (lins > 0) cnt = lins;
                if (it.Type == "giang" && it.QtyAuto && Placed(it) > 0) cnt = 1;
                Res r;
                // At least 1 is passed, so a zero quantity still produces a drawing and per-item
                // results.
                var views = Views.Detail(Cmds.ForDetail(it, strips), Math.Max(1, cnt), out r);
                SyncViewList(views);
                // The chosen view index is clamped into the view list. With 2 views and index 3
                // selected, view 1 is drawn.
                pv.D = views[Math.Max(0, Math.Min(views.Count - 1, cboView.SelectedIndex))].D;
                pv.ResetView();
                // Concrete and formwork totals add the parts whose codes start with BT and VK,
                // leaving out BTL and VKL. The totals multiply these per-item figures by cnt: 1.2
                // m³ with cnt 4 shows 4.8 m³.
                double bt = r.Parts.Where(p => p.Code.StartsWith("BT") && p.Code != "BTL").Sum(p => p.V);
                double vk = r.Parts.Where(p => p.Code.StartsWith("VK") && p.Code != "VKL").Sum(p => p.V);
                lblInfo.Text = string.Format("1 cấu kiện: bê tông {0:0.000} m³ · ván khuôn {1:0.00} m² · cốt thép {2:0.0} kg   |   {3} cấu kiện: bê tông {4:0.000} m³ · thép {5:0.0} kg",
                    bt, vk, r.Kg, cnt, bt * cnt, r.Kg * cnt);
                var w = Calc.Warnings(it);
                lblWarn.Text = w.Count > 0 ? "⚠ " + string.Join("   ⚠ ", w) : "";
            }
            catch (Exception ex) { pv.D = null; lblWarn.Text = "Không dựng được hình: " + ex.Message; }
            pv.Invalidate();
        }

        void SyncViewList(List<View> views)
        {
            string[] labels = views.Select(v => v.Title).ToArray();
            // Rebuilds the combo only when the view titles differ. Clearing the items would
            // otherwise reset the selection on every refresh.
            if (cboView.Items.Cast<object>().Select(o => o.ToString()).SequenceEqual(labels)) return;
            int keep = cboView.SelectedIndex;
            // Saves the previous busy state and restores it afterwards, because this can run
            // during ShowItem while the flag is already set.
            bool was = busy;
            busy = true;
            cboView.BeginUpdate();
            cboView.Items.Clear();
            cboView.Items.AddRange(labels);
            cboView.EndUpdate();
            // Keeps the old index clamped to the new list, with a missing selection treated as
            // index 1. Old index 3 with 2 new titles selects 1, and with 1 title selects 0.
            cboView.SelectedIndex = Math.Max(0, Math.Min(labels.Length - 1, keep < 0 ? 1 : keep));
            busy = was;
        }

        // ---------------------------------------------------------- COMMANDS

        void AddItem()
        {
            var it = Project.NewItem(curType, prj.NextName(curType));
            var back = Cur;
            if (back != null)
            {
                // A new item copies the three level values from the current item, when it has
                // them, so consecutive items share the same levels. Everything else comes from
                // Project.NewItem defaults.
                foreach (string k in new[] { "cotDay", "cotDat", "cotCo" })
                    if (back.P.ContainsKey(k)) it.P[k] = back.P[k];
            }
            prj.Items.Add(it);
            prj.Sel = it.Id;
            RefreshList(); ShowItem();
        }

        void Dup()
        {
            var it = Cur; if (it == null) return;
            var n = it.Clone();
            n.Name = prj.NextName(it.Type);
            // The copy is inserted right after the original in the project list, so it appears
            // next to it in the shown list too.
            prj.Items.Insert(prj.Items.IndexOf(it) + 1, n);
            prj.Sel = n.Id;
            RefreshList(); ShowItem();
        }

        void Del()
        {
            var it = Cur; if (it == null) return;
            if (MessageBox.Show(this, "Xóa móng " + it.Name + " khỏi danh sách?\nCác ký hiệu đã đặt trên bản vẽ vẫn giữ nguyên nhưng không được thống kê.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // The removed item's position is taken before removal. The item that moves into its
            // place is selected, or the last one if it was at the end. With none of this type
            // left, the first project item of any type is selected, or null.
            int ix = ShownItems().IndexOf(it);
            prj.Items.Remove(it);
            var its = ShownItems();
            prj.Sel = its.Count > 0 ? its[Math.Min(ix, its.Count - 1)].Id : prj.Items.Count > 0 ? prj.Items[0].Id : null;
            RefreshList(); ShowItem();
        }

        // ---------------------------------------------------------- PRESET LIBRARY

        void SavePreset()
        {
            var it = Cur; if (it == null) return;
            string name = InputForm.Ask(this, "Lưu mẫu thông số", "Tên mẫu (" + Defs.Label[it.Type] + "):", it.Name);
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            var all = Library.Load();
            // An existing preset of the same type and name, compared case-insensitively, needs a
            // Yes before Library.Put overwrites it.
            if (all.Any(p => p.Type == it.Type && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                && MessageBox.Show(this, "Đã có mẫu \"" + name + "\". Ghi đè?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            try { Library.Put(it, name); MessageBox.Show(this, "Đã lưu mẫu \"" + name + "\".\nMẫu dùng được cho mọi bản vẽ trên máy này (" + Library.FilePath + ").", Text); }
            catch (Exception e) { MessageBox.Show(this, "Không lưu được mẫu: " + e.Message, Text); }
        }

        void LoadPreset()
        {
            using (var f = new PresetForm(curType, Cur))
            {
                if (f.ShowDialog(this) != DialogResult.OK || f.Chosen == null) return;
                // The preset becomes a new named item when the dialog asks for that or when no
                // item of this type is selected. Otherwise it is applied onto the current item.
                if (f.AsNew || Cur == null)
                {
                    var it = Project.NewItem(curType, prj.NextName(curType));
                    Library.Apply(f.Chosen, it);
                    prj.Items.Add(it); prj.Sel = it.Id;
                }
                else Library.Apply(f.Chosen, Cur);
                RefreshList(); ShowItem();
            }
        }

        // ---------------------------------------------------------- PROJECT FILES

        void ExportPrj()
        {
            using (var sf = new SaveFileDialog
            {
                Filter = "Dự án Dalmerix (*.vnm)|*.vnm",
                FileName = string.Join("_", (Ctx.GS("name") ?? "DuAn").Split(System.IO.Path.GetInvalidFileNameChars())) + ".vnm",
                Title = Brand.Title("Xuất dự án (toàn bộ cấu kiện và thông số chung)")
            })
            {
                if (sf.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // Written as UTF-8 without a byte order mark. Any I/O failure is shown and the
                    // project is left as it was.
                    System.IO.File.WriteAllLines(sf.FileName, prj.Serialize(), new System.Text.UTF8Encoding(false));
                    MessageBox.Show(this, "Đã xuất " + prj.Items.Count + " cấu kiện ra\n" + sf.FileName, Text);
                }
                catch (Exception e) { MessageBox.Show(this, "Không ghi được file: " + e.Message, Text); }
            }
        }

        void ImportPrj()
        {
            using (var of = new OpenFileDialog { Filter = "Dự án Dalmerix (*.vnm)|*.vnm|Tất cả (*.*)|*.*", Title = Brand.Title("Nhập dự án") })
            {
                if (of.ShowDialog(this) != DialogResult.OK) return;
                Project src;
                // Parsing happens before anything in the current project changes, so a malformed
                // file leaves it untouched.
                try { src = Project.Parse(System.IO.File.ReadAllLines(of.FileName, System.Text.Encoding.UTF8)); }
                catch (Exception e) { MessageBox.Show(this, "File không đúng định dạng: " + e.Message, Text); return; }
                // Yes merges items and settings, No merges items only, and Cancel stops before any
                // change.
                var r = MessageBox.Show(this, "File có " + src.Items.Count + " cấu kiện.\n\nCó: cập nhật cấu kiện trùng tên, thêm cấu kiện mới và lấy cả thông số chung.\nKhông: chỉ cập nhật / thêm cấu kiện.",
                    Text, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (r == DialogResult.Cancel) return;
                int upd = 0, ins = 0;
                foreach (var s in src.Items)
                {
                    // Matches on type and name, ignoring case. Numbers and texts are copied into
                    // new dictionaries so the imported object does not share storage with the
                    // project. Name, id and QtyAuto keep their existing values.
                    var match = prj.Items.FirstOrDefault(i => i.Type == s.Type && string.Equals(i.Name, s.Name, StringComparison.OrdinalIgnoreCase));
                    if (match != null)
                    {
                        match.P = new Dictionary<string, double>(s.P);
                        match.T = new Dictionary<string, string>(s.T);
                        match.Qty = s.Qty;
                        upd++;
                    }
                    else
                    {
                        var n = s.Clone();
                        // An unmatched item whose name is already used by an item of another type
                        // gets the next generated name, so names stay unique across types.
                        n.Name = prj.Items.Any(i => string.Equals(i.Name, s.Name, StringComparison.OrdinalIgnoreCase)) ? prj.NextName(s.Type) : s.Name;
                        prj.Items.Add(n);
                        ins++;
                    }
                }
                if (r == DialogResult.Yes)
                {
                    // The project's own name is read before the settings merge and written back
                    // after it, so importing never renames the current project.
                    string keepName = Ctx.GS("name");
                    foreach (var kv in src.N) prj.N[kv.Key] = kv.Value;
                    foreach (var kv in src.S) prj.S[kv.Key] = kv.Value;
                    prj.S["name"] = keepName;
                }
                RefreshList(); ShowItem();
                MessageBox.Show(this, "Đã cập nhật " + upd + " và thêm " + ins + " cấu kiện.", Text);
            }
        }

        void Settings()
        {
            using (var f = new SettingsForm(prj, beams))
            {
                f.ShowDialog(this);
            }
            // Title and preview refresh whatever the dialog returns, because SettingsForm works
            // directly on the project and may have changed the name or global values.
            Text = PartTitle() + Ctx.GS("name"); RefreshPreview();
        }
    }
}
