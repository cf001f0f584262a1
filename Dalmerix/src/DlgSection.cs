/*
 * Builds a palette section that mirrors one DCL dialog as WinForms controls and keeps them in step
 * with data coming from Lisp. The constructor reads a configuration list, loads the DCL model, and
 * walks its tiles to create combos, text boxes, check boxes, image panes and text labels,
 * recording each in dictionaries keyed by the tile key. Update pushes values, option lists,
 * disabled keys and drawing operations into those controls with the loading flag raised, so the
 * handlers that fire do not echo the values back. User edits go through Changed, which writes
 * preferences, notifies the palette and, when image tiles exist, restarts a timer that asks Lisp
 * for a fresh capture. ScaledImage paints line and box operations scaled to fit a source bounding
 * box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace TorvoLia
{
    // Bang thong so cua 1 hop thoai DCL, nhung trong palette.
    internal class DlgSection : TableLayoutPanel
    {
        public int Index;
        private readonly string dialog;
        private readonly GroupPane pane;
        /// <summary>
        /// Holds every input control, keyed case-insensitively by DCL key, or by a "#"-prefixed
        /// group key for a radio group; Val, Idx, Update and Changed all look controls up here.
        /// </summary>
        private readonly Dictionary<string, Control> inputs = new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a radio group key to its member radio keys in DCL order, so a key's position in the
        /// list equals the matching combo item index.
        /// </summary>
        private readonly Dictionary<string, List<string>> radios = new Dictionary<string, List<string>>();
        private readonly Dictionary<string, ScaledImage> images = new Dictionary<string, ScaledImage>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Label> texts = new Dictionary<string, Label>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set once at the end of the constructor from the sorted input keys; it stays empty when
        /// the dialog yields no inputs, and SameShape then always returns false.
        /// </summary>
        private string shape = "";
        private readonly string source;   // tep DCL | hop thoai
        /// <summary>
        /// Restarted on every change while image tiles exist, so it fires only once the user has
        /// paused for 400 ms.
        /// </summary>
        private readonly Timer debounce = new Timer { Interval = 400 };
        /// <summary>
        /// True only while Update runs, so the change events its own assignments raise return early
        /// in Changed instead of being written back as user edits.
        /// </summary>
        private bool loading;
        private FormPreview fpv;  // xem truoc dong
        /// <summary>
        /// Tiles with these keys get no control, but Walk still descends into their children.
        /// </summary>
        private static readonly HashSet<string> Skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "accept", "cancel", "help", "error", "kt_preview_values" };

        public DlgSection(GroupPane p, string dlg, object data)
        {
            pane = p;
            dialog = dlg;
            ColumnCount = 1;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Dock = DockStyle.Fill;
            Margin = new Padding(0);
            ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // The timer is stopped first, so each burst of edits sends one capture request rather
            // than one every 400 ms.
            debounce.Tick += (s, e) => { debounce.Stop(); DtPalette.RequestLisp("vnm-pal-capture", dialog, 18); };

            // ---- tu chinh DCL ----
            var cfg = LispReader.L(data);
            // When the path is empty or the file is missing, dcl stays null and the section gets
            // only its header, any built-in preview and its command buttons.
            string dclFile = LispReader.S(cfg.Count > 0 ? cfg[0] : null);
            KtDclModel dcl = null;
            string infoKey = InfoKey(cfg);
            source = dclFile + "|" + infoKey;
            // A load failure is logged rather than thrown, so the palette still gets a section
            // titled with the dialog name.
            try { if (dclFile != "" && File.Exists(dclFile)) dcl = KtDclModel.Load(dclFile, infoKey); }
            catch (Exception ex) { RibbonUi.Log("BLV DCL " + dialog + ": " + ex.Message); }
            string title = dcl != null && dcl.Dialog.Label != "" ? KtVi.T(dcl.Dialog.Label) : dialog;
            // The prefixes are checked in turn and each one present at the start is removed; for
            // example "KT - Cot" becomes "Cot".
            foreach (string pre in new[] { "Dalmerix - ", "DALMERIX - ", "KT - " })
                if (title.StartsWith(pre))
                    title = title.Substring(pre.Length);
            AddRow(pane.Header(title.ToUpper(CultureInfo.GetCultureInfo("vi-VN"))));
            if (dcl != null)
                Walk(dcl.Dialog);

            // dialog khong khai co phan tu xem truoc: them xem truoc tao san (FormPreview)
            if (images.Count == 0 && FormPreviews.Has(dialog))
            {
                AddRow(new Label
                {
                    Text = "XEM TRƯỚC THEO THÔNG SỐ",
                    Font = DtPalette.FB, ForeColor = DtPalette.Dim, AutoSize = true,
                    Margin = new Padding(4, 6, 0, 2),
                });
                fpv = new FormPreview(dialog, this) { Height = 190, Margin = new Padding(2),Dock = DockStyle.Fill };
                AddRow(fpv);
            }
            string[] cmds;
            if (GroupPane.DlgCmds.TryGetValue(dialog, out cmds) && cmds.Length > 0)
                AddRow(pane.Grid(cmds.Select(pane.CmdButton), 2));
            // This must run after Walk so that every created input is part of the key string.
            shape = string.Join("|", inputs.Keys.OrderBy(k => k));
            // The first Update fills the new controls with the values carried in the same data.
            Update(data);
        }

        // The controls come from the DCL file [0] and the dialog named in it [6], so data naming
        // another file or dialog needs a new section. The pairs [1] may leave keys out.
        public bool SameShape(object data)
        {
            var cfg = LispReader.L(data);
            // Only the file and dialog part of the data are compared; differing value pairs or
            // option lists still count as the same shape and go through Update.
            return shape != "" && source == LispReader.S(cfg.Count > 0 ? cfg[0] : null) + "|" + InfoKey(cfg);
        }

        /// <summary>
        /// Slot 6 names the dialog inside the DCL file; when it is absent or null the section's own
        /// dialog name is used, so data without it maps to the DCL dialog of the same name.
        /// </summary>
        private string InfoKey(List<object> cfg) { return cfg.Count > 6 && cfg[6] != null ? LispReader.S(cfg[6]) : dialog; }

        // ---------- DCL ----------
        internal string Val(string key)
        {
            Control c;
            if (!inputs.TryGetValue(key, out c))
                return "";
            if (c is CheckBox)
                return ((CheckBox)c).Checked ? "1" : "0";
            return c.Text ?? "";
        }

        /// <summary>
        /// Returns -1 when the key is unknown, when its control is not a combo, or when the combo
        /// has no selection.
        /// </summary>
        internal int Idx(string key)
        {
            Control c;
            return inputs.TryGetValue(key, out c) && c is ComboBox ? ((ComboBox)c).SelectedIndex : -1;
        }

        /// <summary>
        /// Each call appends an auto-sized row at the bottom, so the order of calls is the
        /// on-screen order.
        /// </summary>
        private void AddRow(Control c)
        {
            RowCount++;
            RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(c, 0, RowCount - 1);
        }

        /// <summary>
        /// Recurses depth first through the DCL tree; a radio host returns before reaching its
        /// children, so they are never walked separately.
        /// </summary>
        private void Walk(KtDclNode n)
        {
            string t = n.Type ?? "";
            if (KtDclModel.IsRadioHost(t))
            {
                // Only radio_button children with a key become combo items; other children of the
                // host are dropped.
                var kids = n.Kids.Where(k => k.Type == "radio_button" && k.Key != "").ToList();
                if (kids.Count > 0)
                {
                    // The group key joins the member keys, so buttons "r1" and "r2" give "#r1,r2";
                    // the "#" prefix is how Update and Changed recognise groups.
                    string gk = "#" + string.Join(",", kids.Select(k => k.Key));
                    var combo = Combo();
                    combo.Items.AddRange(kids.Select(k => (object)KtVi.T(k.Label)).ToArray());
                    radios[gk] = kids.Select(k => k.Key).ToList();
                    inputs[gk] = combo;
                    Row(n.Label != "" ? KtVi.T(n.Label) : "", combo);
                    combo.SelectedIndexChanged += (s, e) => Changed(gk);
                }
                return;
            }
            // A boxed container's label is added as a caption row before any of its children's
            // rows.
            if (t.StartsWith("boxed_", StringComparison.OrdinalIgnoreCase) && n.Label != "")
                AddRow(new Label
                {
                    Text = KtVi.T(n.Label),
                    Font = DtPalette.FB,
                    ForeColor = DtPalette.Dim,
                    AutoSize = true,
                    Margin = new Padding(4, 6, 0, 2),
                });

            string key = n.Key;
            // Tiles without a key, listed in Skip, or starting with "hub_" get no control, but
            // their children are still walked below.
            if (key != "" && !Skip.Contains(key) && !key.StartsWith("hub_", StringComparison.OrdinalIgnoreCase))
            {
                if (t == "edit_box")
                {
                    var tb = new TextBox { BorderStyle = BorderStyle.FixedSingle };
                    tb.TextChanged += (s, e) => Changed(key);
                    // SelectAll is queued with BeginInvoke, so it runs after the Enter event has
                    // returned rather than inside it.
                    tb.Enter += (s, e) => tb.BeginInvoke(new Action(tb.SelectAll));
                    inputs[key] = tb;
                    Row(KtVi.T(n.Label), tb);
                }
                else if (t == "popup_list" || t == "list_box")
                {
                    // The combo starts empty; its items arrive later from the option lists handled
                    // in Update.
                    var combo = Combo();
                    combo.SelectedIndexChanged += (s, e) => Changed(key);
                    inputs[key] = combo;
                    Row(KtVi.T(n.Label), combo);
                }
                else if (t == "toggle")
                {
                    var cb = new CheckBox
                    {
                        Text = KtVi.T(n.Label),
                        AutoSize = true,
                        FlatStyle = FlatStyle.Flat,
                        ForeColor = DtPalette.Fg,
                        BackColor = DtPalette.Bg,
                    };
                    cb.CheckedChanged += (s, e) => Changed(key);
                    inputs[key] = cb;
                    Row("", cb);
                }
                else if (t == "image")
                {
                    var img = new ScaledImage { Height = 150, Margin = new Padding(2), Dock = DockStyle.Fill };
                    images[key] = img;
                    AddRow(img);
                }
                else if (t == "text" || t == "text_part")
                {
                    // chữ CAD thông số ẩn-đến-hiện
                    if (key.StartsWith("kt_preview", StringComparison.OrdinalIgnoreCase))
                    {
                        var l = new Label
                        {
                            ForeColor = DtPalette.Dim,
                            AutoSize = true,
                            MaximumSize = new Size(300, 0),
                            Margin = new Padding(4, 1, 4, 1),
                        };
                        texts[key] = l;
                        AddRow(l);
                    }
                }
            }
            // Children come after the node's own row, so the layout follows the DCL's top-down
            // order.
            foreach (KtDclNode k in n.Kids)
                Walk(k);
        }

        private ComboBox Combo()
        {
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
        }

        private void Row(string label, Control c)
        {
            // A label longer than 20 characters goes on its own wrapping row above, and the
            // control then uses the full width; a 25-character label therefore takes two rows.
            if (label.Length > 20)
            {
                AddRow(new Label
                {
                    Text = label,
                    ForeColor = DtPalette.Dim,
                    AutoSize = true,
                    MaximumSize = new Size(285, 0),
                    Margin = new Padding(4, 4, 2, 0),
                });
                label = "";
            }
            var grid = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 1, 0, 1),
                Dock = DockStyle.Fill,
            };
            // With no label, the first column is a 4-pixel spacer; otherwise the label and control
            // share the width 46 to 54.
            if (label == "")
            {
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 4));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            }
            else
            {
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54));
            }
            var l = new Label
            {
                Text = label,
                ForeColor = DtPalette.Dim,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
            };
            grid.Controls.Add(l, 0, 0);
            c.Dock = DockStyle.Fill;
            c.Margin = new Padding(2);
            // Only text boxes and combos get the input colours; check boxes keep the colours set
            // when they were created.
            if (c is TextBox || c is ComboBox)
            {
                c.BackColor = DtPalette.InBg;
                c.ForeColor = DtPalette.Fg;
            }
            grid.Controls.Add(c, 1, 0);
            AddRow(grid);
        }

        /// <summary>
        /// Reads slot 1 as key/value pairs, slot 2 as option lists led by their key, slot 3 as
        /// disabled keys, slot 4 as image operations and slot 5 as the preview's source width and
        /// height, which default to 300 by 190.
        /// </summary>
        public void Update(object data)
        {
            var cfg = LispReader.L(data);
            var vals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (object p in LispReader.L(cfg.Count > 1 ? cfg[1] : null))
            {
                var cell = p as LispReader.Cons;
                if (cell != null)
                    vals[LispReader.S(cell.Car)] = LispReader.S(cell.Cdr);
            }
            var opts = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (object o in LispReader.L(cfg.Count > 2 ? cfg[2] : null))
            {
                var ls = LispReader.L(o);
                if (ls.Count > 0)
                    opts[LispReader.S(ls[0])] = ls.Skip(1).Select(LispReader.S).ToList();
            }
            var gray = new HashSet<string>(
                LispReader.L(cfg.Count > 3 ? cfg[3] : null).Select(LispReader.S), StringComparer.OrdinalIgnoreCase);
            var prev = LispReader.L(cfg.Count > 5 ? cfg[5] : null);
            double w0 = prev.Count > 0 ? Convert.ToDouble(prev[0]) : 300;
            double h0 = prev.Count > 1 ? Convert.ToDouble(prev[1]) : 190;

            loading = true;
            try
            {
                foreach (KeyValuePair<string, Control> kv in inputs)
                {
                    if (kv.Value is ComboBox && !kv.Key.StartsWith("#"))
                    {
                        var cb = (ComboBox)kv.Value;
                        List<string> lst;
                        // Options are not replaced while the list is dropped down, so an open list
                        // is not changed under the user.
                        if (opts.TryGetValue(kv.Key, out lst) && !cb.DroppedDown)
                        {
                            var items = lst.Select(x => (object)KtVi.T(x)).ToArray();
                            // Items are rebuilt only when they differ, which keeps the current
                            // selection when identical options arrive.
                            if (cb.Items.Count != items.Length || !cb.Items.Cast<object>().SequenceEqual(items))
                            {
                                cb.Items.Clear();
                                cb.Items.AddRange(items);
                            }
                        }
                        string s;
                        int i;
                        // A value is applied only when it parses as an index within the items;
                        // otherwise the current selection stays.
                        if (vals.TryGetValue(kv.Key, out s) && int.TryParse(s, out i) && i >= 0 && i < cb.Items.Count && cb.SelectedIndex != i)
                            cb.SelectedIndex = i;
                    }
                    else if (kv.Key.StartsWith("#"))
                    {
                        var names = radios[kv.Key];
                        var cb = (ComboBox)kv.Value;
                        string s;
                        // The first member whose value is "1" is selected; failing that, the first
                        // member with no value; failing that, item 0. For example, {a:"0", b:"1"}
                        // selects b.
                        int i = names.FindIndex(k => vals.TryGetValue(k, out s) && s == "1");
                        if (i < 0)
                            i = names.FindIndex(k => !vals.ContainsKey(k));
                        if (i < 0)
                            i = 0;
                        if (i < cb.Items.Count && cb.SelectedIndex != i)
                            cb.SelectedIndex = i;
                    }
                    else if (kv.Value is TextBox)
                    {
                        string s;
                        // A focused text box is never overwritten, so incoming data cannot replace
                        // text the user is typing.
                        if (vals.TryGetValue(kv.Key, out s) && !kv.Value.Focused && kv.Value.Text != s)
                            kv.Value.Text = s;
                    }
                    else if (kv.Value is CheckBox)
                    {
                        string s;
                        if (vals.TryGetValue(kv.Key, out s))
                            ((CheckBox)kv.Value).Checked = s == "1";
                    }
                    // Enabled is reset on every Update, so a key missing from the disabled list is
                    // enabled again.
                    kv.Value.Enabled = !gray.Contains(kv.Key);
                }
                foreach (KeyValuePair<string, Label> kv in texts)
                {
                    string s;
                    if (vals.TryGetValue(kv.Key, out s))
                        kv.Value.Text = KtVi.T(s);
                    // A text label with no text is hidden, so it takes no row space.
                    kv.Value.Visible = kv.Value.Text != "";
                }
                foreach (object im in LispReader.L(cfg.Count > 4 ? cfg[4] : null))
                {
                    var one = LispReader.L(im);
                    if (one.Count == 0)
                        continue;
                    ScaledImage img;
                    if (!images.TryGetValue(LispReader.S(one[0]), out img))
                        continue;
                    // Only operations with at least six elements are kept, and null elements are
                    // read as 0.
                    var ops = one.Skip(1).Select(LispReader.L).Where(x => x.Count >= 6)
                        .Select(x => x.Select(y => Convert.ToDouble(y ?? 0.0, CultureInfo.InvariantCulture)).ToArray()).ToList();
                    img.Set(ops, w0, h0);
                }
            }
            catch (Exception ex)
            {
                RibbonUi.Log("BLV update " + dialog + ": " + ex.Message);
            }
            finally
            {
                // Clearing the flag in finally means a failed Update does not leave later user
                // edits ignored.
                loading = false;
            }
            if (fpv != null)
                fpv.Invalidate();
        }

        /// <summary>
        /// Turns the edited control into key/value updates and saves them; it is skipped entirely
        /// while Update is setting values.
        /// </summary>
        private void Changed(string key)
        {
            if (loading)
                return;
            var upd = new Dictionary<string, string>();
            Control c = inputs[key];
            if (key.StartsWith("#"))
            {
                List<string> names = radios[key];
                int i = ((ComboBox)c).SelectedIndex;
                for (int j = 0; j < names.Count; j++)
                    upd[names[j]] = (j == i ? "1" : "0");
            }
            else if (c is TextBox)
                upd[key] = c.Text.Trim();
            else if (c is ComboBox)
                upd[key] = Math.Max(0, ((ComboBox)c).SelectedIndex).ToString(CultureInfo.InvariantCulture);
            else if (c is CheckBox)
                upd[key] = ((CheckBox)c).Checked ? "1" : "0";
            try
            {
                // A save failure is only logged, and OnPrefs below still runs afterwards.
                DtPalette.WritePrefs(dialog, upd);
                DtPalette.Touch(dialog, upd.Keys);
            }
            catch (Exception ex)
            {
                RibbonUi.Log("BLV luu " + dialog + ": " + ex.Message);
            }
            DtPalette.OnPrefs(dialog);
            if (fpv != null)
                fpv.Invalidate();
            // The capture timer runs only when the DCL had image tiles, since those panes are what
            // slot 4 of Update fills.
            if (images.Count > 0)
            {
                debounce.Stop();
                debounce.Start();
            }
        }
    }

    // hinh ve CAD, downsample. Op [line x1 y1 x2 y2 aci] hoac [box x y w h aci] theo bbox goc.
    internal class ScaledImage : Control
    {
        /// <summary>
        /// Each element holds at least six numbers: a shape code, four coordinates and a colour
        /// index.
        /// </summary>
        private List<double[]> ops = new List<double[]>();
        /// <summary>
        /// These defaults match the ones Update uses when the data gives no preview size.
        /// </summary>
        private double w0 = 300, h0 = 190;

        public ScaledImage()
        {
            // Double buffering avoids flicker, and ResizeRedraw repaints the whole pane when it is
            // resized.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public void Set(List<double[]> o, double w, double h)
        {
            ops = o;
            // Clamping to 1 keeps the scale division in OnPaint from dividing by zero.
            w0 = Math.Max(1, w);
            h0 = Math.Max(1, h);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(DtPalette.PvBg);
            // The scale fits the source box inside the pane less a 4-pixel margin, and the offsets
            // centre it; a 304 by 194 pane with the default 300 by 190 source gives s = 1 and
            // offsets of 2.
            float s = (float)Math.Min((Width - 4) / w0, (Height - 4) / h0);
            float ox = (float)((Width - w0 * s) / 2), oy = (float)((Height - h0 * s) / 2);
            foreach (double[] op in ops)
            {
                int aci = (int)op[5];
                // Both listed codes are painted in the background colour; every other code goes
                // through KtAci.Of.
                Color col = aci == -2 || aci == -15 ? DtPalette.PvBg : KtAci.Of(aci); // ByBlock -> nen
                // Code 1 fills a box from (op[1], op[2]) with width op[3] and height op[4]; any
                // other code draws a line between the two points.
                if (op[0] == 1)
                    using (var br = new SolidBrush(col))
                        g.FillRectangle(br, ox + (float)op[1] * s, oy + (float)op[2] * s,
                                             (float)op[3] * s, (float)op[4] * s);
                else
                    using (var pen = new Pen(col, 1f))
                        g.DrawLine(pen, ox + (float)op[1] * s, oy + (float)op[2] * s,
                                        ox + (float)op[3] * s, oy + (float)op[4] * s);
            }
            // The border is drawn last, so no operation can cover it.
            using (var pen = new Pen(DtPalette.Line))
                g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
}
