/*
 * Builds a Windows Forms dialog from a parsed DCL model. The layout comes from a matching explicit
 * plan found by KtLayouts.Find, or else from a recursive walk of the DCL node tree through Stack,
 * Build and Card. Every keyed widget is registered in a shared key-to-control map. Reads go
 * through ValueOf and Flat into the EventFn callback in Raise, and Apply decodes the reply list
 * back into values, enable states, items, images, focus, status and an optional action script. The
 * quiet flag mutes change handlers during programmatic updates, busy drops nested events, and text
 * edits are debounced before being raised. The form closes as soon as Status becomes non-negative
 * while it is visible.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TorvoLia {
    /// Windows Forms replacement of a classic .dcl dialog.
    /// Builds the controls from the DCL tree or from an explicit layout, forwards every
    /// change to the script behind the dialog and applies the updates it returns.
    public class KtDclForm : Form {
        /// <summary>
        /// Every assigned title goes through Brand.Title, so reading Text back returns the
        /// transformed string. The constructor's empty-title check compares against that
        /// transformed value.
        /// </summary>
        public override string Text { get { return base.Text; }
            set { base.Text = Brand.Title(value); } }
        /// <summary>
        /// -1 means the dialog is still open. Raise closes the visible form once this is 0 or more,
        /// a "D" reply sets it directly, and OnFormClosing forces it to 0 if nothing else set it.
        /// </summary>
        public int Status = -1;

        /// <summary>
        /// Receives the key, its current value, a reason code and the alternating key/value list
        /// from Flat, and returns an opcode list for Apply or null. This file raises reason 1 for
        /// clicks and selection changes, 2 for debounced text edits and 4 for a list double-click.
        /// </summary>
        public delegate List<object> EventFn(string key, string value, int reason, List<string> flat);
        private readonly KtDclModel model;
        private readonly EventFn ev;

        /// <summary>
        /// Tile lookup by key; when the model repeats a key, the constructor keeps the first tile.
        /// </summary>
        private readonly Dictionary<string, KtTile> tiles = new Dictionary<string, KtTile>();
        /// <summary>
        /// Key-to-control map filled by Reg. The first control registered for a key wins, and empty
        /// keys never enter.
        /// </summary>
        private readonly Dictionary<string, Control> ctl = new Dictionary<string, Control>();
        /// <summary>
        /// Last value set for each key, kept even for keys without a control; ValueOf falls back to
        /// it for unregistered keys and for control types it cannot read.
        /// </summary>
        private readonly Dictionary<string, string> raw = new Dictionary<string, string>();
        /// <summary>
        /// Latest item list handed to SetItems per key, stored even when no control exists for that
        /// key.
        /// </summary>
        private readonly Dictionary<string, List<string>> lists = new Dictionary<string, List<string>>();
        /// <summary>
        /// Radio buttons per group key, in build order. Each button's Tag holds its own key, so a
        /// group's value is the key of its checked button.
        /// </summary>
        private readonly Dictionary<string, List<Control>> radios = new Dictionary<string, List<Control>>();
        /// <summary>
        /// Restarted on every keystroke, so Flush fires 300 ms after the last text change.
        /// </summary>
        private readonly Timer deb = new Timer { Interval = 300 };
        /// <summary>
        /// Keys a custom layout row has already rendered; Leftovers and the footer button loop skip
        /// them so nothing is built twice.
        /// </summary>
        private readonly HashSet<string> placed = new HashSet<string>();
        /// <summary>
        /// The "dep" rows collected by SectionCard; ApplyDeps re-evaluates them after every change
        /// and reply.
        /// </summary>
        private readonly List<KtLayouts.Row> deps = new List<KtLayouts.Row>();
        /// <summary>
        /// Flat op, target, value triplets from an "A" reply. RunScript clears it before running,
        /// so the script runs at most once.
        /// </summary>
        private List<object> auto;
        /// <summary>
        /// busy is true while Raise runs, so events fired by the reply are dropped; quiet mutes
        /// change handlers while code sets values; closing stops Raise from calling Close inside
        /// FormClosing.
        /// </summary>
        private bool busy, quiet, closing;
        /// <summary>
        /// Key of the text box whose edit has not been raised yet; only one key is held, and a
        /// newer edit overwrites it.
        /// </summary>
        private string pending;

        /// <summary>
        /// Brown marks section headings and the default or accept button, Err colours the error
        /// text, and Hint greys notes, units and plain text.
        /// </summary>
        private static readonly Color Brown = Color.FromArgb(143, 93, 15);
        private static readonly Color Err = Color.FromArgb(170, 60, 20);
        private static readonly Color Hint = Color.FromArgb(105, 110, 118);

        /// Keys rendered by the action footer, never inside a custom row.
        private static readonly HashSet<string> Fixed = new HashSet<string> {
            "accept", "cancel", "help", "error",
            "kt_preview", "kt_preview_caption", "kt_preview_note", "kt_preview_values"
        };

        /// <summary>
        /// Order matters here: the body is built first so every control is registered, then values
        /// are seeded with quiet set, then dependencies are applied, and only then is the debounce
        /// timer wired.
        /// </summary>
        public KtDclForm(KtDclModel m, EventFn e) {
            model = m; ev = e;
            foreach (KtTile t in m.Tiles)
                if (!tiles.ContainsKey(t.Key)) tiles[t.Key] = t;

            // Sizes are scaled by hand through Dpi.Px, so the form's own automatic scaling is
            // switched off.
            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("Segoe UI", 9f);
            // A dialog with no label falls back to a fixed title.
            Text = KtVi.T(m.Dialog.Label); if (Text == "") Text = "Dalmerix";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // A null result means no plan exists for this dialog name and label, and the generic
            // tree walk starting at the dialog node is used instead.
            KtLayouts.Layout L = KtLayouts.Find(m.Name, m.Dialog.Label);
            Control body = L != null ? BuildCustom(L) : Stack(m.Dialog, true, "");
            // A non-empty layout title replaces the DCL label.
            if (L != null && L.Title != "") Text = L.Title;
            body.Padding = new Padding(Dpi.Px(10));
            Controls.Add(body);

            // Seed controls before the script runs, so its screenshots show real state.
            foreach (KtTile t in m.Tiles) {
                // raw is seeded for every tile, including tiles with no control. Enable only
                // touches registered controls and radio groups.
                raw[t.Key] = t.Value;
                if (!t.Enabled) Enable(t.Key, false);
            }
            // quiet keeps CheckedChanged and SelectedIndexChanged handlers from calling the script
            // while initial values are pushed in; SetValue restores this outer true when it
            // returns.
            quiet = true;
            foreach (KtTile t in m.Tiles)
                if (t.Kind != "button" && t.Kind != "image") SetValue(t.Key, t.Value);
            quiet = false;
            // Runs after seeding so dependent controls already reflect the initial radio choices.
            ApplyDeps();
            deb.Tick += (s, a) => Flush();
        }

        /// Enables/disables conditional controls from their radio group.
        private void ApplyDeps() {
            foreach (KtLayouts.Row r in deps) {
                // A dep row without keys has no radio group to read and is ignored.
                if (r.Keys.Length == 0) continue;
                int idx;
                // The dep row's first key names a radio group, and its value is parsed as an
                // index. The Label lists space-separated keys, and only the key at that index is
                // enabled. With Label "a b c" and value "1", only b is enabled. A button key as
                // value gives that button's position in the group; an empty or unknown value
                // gives -1 and disables all of them.
                string dv = ValueOf(r.Keys[0]);
                List<Control> rg;
                if (!int.TryParse(dv, out idx))
                    idx = dv != "" && radios.TryGetValue(r.Keys[0], out rg) ? rg.FindIndex(x => (string)x.Tag == dv) : -1;
                // When the index is out of range for the name list, every listed key is disabled,
                // just like the -1 case.
                string[] names = r.Label.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < names.Length; i++) Enable(names[i], i == idx);
            }
        }

        // --- custom layouts ------------------------------------------

        private KtDclNode NodeOf(string key) {
            // Unknown keys give null, so layout rows that name tiles absent from this dialog are
            // silently skipped.
            KtTile t;
            return tiles.TryGetValue(key, out t) ? t.Node : null;
        }

        /// <summary>
        /// An empty label returns the original node itself. Otherwise the node is copied with a
        /// case-insensitive copy of its attributes, so the override never changes the tile's shared
        /// node; the Kids list is shared, not copied.
        /// </summary>
        private static KtDclNode WithLabel(KtDclNode n, string lab) {
            if (string.IsNullOrEmpty(lab)) return n;
            KtDclNode k = new KtDclNode { Type = n.Type, Name = n.Name, Attr = new Dictionary<string, string>(n.Attr, StringComparer.OrdinalIgnoreCase), Kids = n.Kids };
            k.Attr["label"] = lab;
            return k;
        }

        /// Build the form from an explicit layout instead of the raw DCL tree.
        private Control BuildCustom(KtLayouts.Layout L) {
            // Two auto-sized columns: row 0 holds the tabs on the left and the preview on the
            // right, and row 1 holds the footer spanning both.
            TableLayoutPanel root = new TableLayoutPanel {
                ColumnCount = 2, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            // Tabs on the left, live preview panel on the right.
            List<KeyValuePair<string, Control>> tabs =
                L.Tabs.Select(t => new KeyValuePair<string, Control>(t.Name, TabBody(t))).ToList();
            // This runs after ToList has built every tab body, because Leftovers relies on placed
            // already listing the keys those tabs rendered.
            Control loose = Leftovers();    // anything in the DCL the plan forgot
            if (loose != null) {
                // With no tabs at all, an empty flow is created to host the leftovers. Otherwise
                // the last tab's body, a FlowLayoutPanel from TabBody, receives them, so the cast
                // holds.
                if (tabs.Count == 0) tabs.Add(new KeyValuePair<string, Control>("", new FlowLayoutPanel { AutoSize = true }));
                FlowLayoutPanel host = (FlowLayoutPanel)tabs[tabs.Count - 1].Value;
                host.Controls.Add(loose);
            }
            Control left;
            // A single tab is shown bare with no tab strip; no tabs and no leftovers give an empty
            // Panel.
            if (tabs.Count <= 1) left = tabs.Count == 1 ? tabs[0].Value : new Panel();
            else {
                TabControl tc = new TabControl { Margin = new Padding(0, 0, Dpi.Px(8), 0), Padding = new Point(Dpi.Px(12), Dpi.Px(4)) };
                // w and h track the widest and tallest preferred page sizes. For example, pages of
                // 300×200 and 250×400 give w=300 and h=400, and the tab control then adds
                // Dpi.Px(24) and Dpi.Px(48) on top.
                int w = 0, h = 0;
                foreach (KeyValuePair<string, Control> kv in tabs) {
                    TabPage p = new TabPage(kv.Key) { Padding = new Padding(Dpi.Px(6)), UseVisualStyleBackColor = true };
                    p.Controls.Add(kv.Value);
                    Size ps = kv.Value.GetPreferredSize(Size.Empty);
                    w = Math.Max(w, ps.Width); h = Math.Max(h, ps.Height);
                    tc.TabPages.Add(p);
                }
                tc.Size = new Size(w + Dpi.Px(24), h + Dpi.Px(48));   // stable: no resize when switching tabs
                left = tc;
            }
            root.Controls.Add(left, 0, 0);

            // Right column: live preview (kt_preview group in every dialog).
            if (tiles.ContainsKey("kt_preview")) {
                FlowLayoutPanel pv = new FlowLayoutPanel {
                    FlowDirection = FlowDirection.TopDown, WrapContents = false,
                    AutoSize = true,
                    Padding = new Padding(Dpi.Px(8), Dpi.Px(6), Dpi.Px(8), Dpi.Px(8)),
                    Margin = new Padding(0, tabs.Count > 1 ? Dpi.Px(22) : Dpi.Px(4), 0, Dpi.Px(6))
                };
                pv.Controls.Add(new Label {
                    Text = "XEM TRƯỚC", AutoSize = true,
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                    ForeColor = Brown, Margin = new Padding(0, 0, 0, Dpi.Px(4))
                });
                // Each of the three preview tiles is built through Build when present. The values
                // list is built separately as a list field with a fixed label override.
                foreach (string k in new[] { "kt_preview", "kt_preview_caption", "kt_preview_note" }) {
                    KtDclNode n = NodeOf(k);
                    if (n != null) {
                        Control c = Build(n, "");
                        if (c != null) pv.Controls.Add(c);
                    }
                }
                KtDclNode vals = NodeOf("kt_preview_values");
                if (vals != null) pv.Controls.Add(ListField(WithLabel(vals, "Thông số hiện tại")));
                // The same one-pixel grey border is drawn on the preview panel, section cards, hub
                // boxes and boxed cards.
                pv.Paint += (s, e) => {
                    using (Pen pen = new Pen(Color.FromArgb(200, 204, 210)))
                        e.Graphics.DrawRectangle(pen, 0, 0, pv.Width - 1, pv.Height - 1);
                };
                root.Controls.Add(pv, 1, 0);
            }

            // The footer stacks the error text above the button row and spans both root columns.
            FlowLayoutPanel foot = new FlowLayoutPanel {
                FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
                Margin = new Padding(0, Dpi.Px(6), 0, 0)
            };
            KtDclNode err = NodeOf("error");
            if (err != null) foot.Controls.Add(Build(err, ""));

            // Accept first, then any leftover button, then cancel and help - never hidden
            FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            KtDclNode acc = NodeOf("accept");
            // The accept button takes the layout's Ok text; an empty Ok keeps the DCL label,
            // because WithLabel then returns the node unchanged.
            if (acc != null) row.Controls.Add(NewButton(WithLabel(acc, L.Ok)));
            // Buttons that no row placed and that are not footer keys sit between accept and
            // cancel. Hub buttons are already placed by Leftovers at this point, so only other
            // loose buttons land here.
            foreach (KtTile t in model.Tiles.Where(t => t.Kind == "button" && !Fixed.Contains(t.Key) && !placed.Contains(t.Key)))
                row.Controls.Add(NewButton(t.Node));
            KtDclNode can = NodeOf("cancel");
            if (can != null) row.Controls.Add(NewButton(can));
            KtDclNode hlp = NodeOf("help");
            if (hlp != null) row.Controls.Add(NewButton(hlp));
            foot.Controls.Add(row);
            root.Controls.Add(foot, 0, 1);
            root.SetColumnSpan(foot, 2);
            return root;
        }

        /// <summary>
        /// Each section list becomes a top-down column, and the columns sit left to right. Sections
        /// for which SectionCard returns null are dropped.
        /// </summary>
        private Control TabBody(KtLayouts.Tab t) {
            FlowLayoutPanel cols = new FlowLayoutPanel {
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0)
            };
            foreach (List<KtLayouts.Section> col in t.Cols) {
                FlowLayoutPanel cc = new FlowLayoutPanel {
                    FlowDirection = FlowDirection.TopDown, WrapContents = false,
                    AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Margin = new Padding(0)
                };
                foreach (KtLayouts.Section s in col) {
                    Control c = SectionCard(s);
                    if (c != null) cc.Controls.Add(c);
                }
                cols.Controls.Add(cc);
            }
            return cols;
        }

        /// <summary>
        /// Grey unit text placed after an input, such as a suffix next to a number box.
        /// </summary>
        private Label UnitLabel(string u) {
            return new Label { Text = u, AutoSize = true, ForeColor = Hint,
                Anchor = AnchorStyles.Left, Margin = new Padding(Dpi.Px(4), Dpi.Px(4), 0, 0) };
        }

        /// <summary>
        /// Caps the width at Dpi.Px(260), so long labels wrap instead of widening the first grid
        /// column.
        /// </summary>
        private Label FieldLabel(string s) {
            return new Label { Text = s, AutoSize = true, MaximumSize = new Size(Dpi.Px(260), 0),
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, Dpi.Px(4), Dpi.Px(10), Dpi.Px(2)) };
        }

        /// One bordered group; rows built with a manual 3-column grid so every label starts
        /// at the same x and nothing collides.
        private Control SectionCard(KtLayouts.Section s) {
            FlowLayoutPanel outer = new FlowLayoutPanel {
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(Dpi.Px(10), Dpi.Px(6), Dpi.Px(10), Dpi.Px(8)),
                Margin = new Padding(0, Dpi.Px(4), Dpi.Px(8), Dpi.Px(6))
            };
            if (s.Title != "")
                outer.Controls.Add(new Label {
                    Text = s.Title.ToUpper(CultureInfo.CurrentCulture), AutoSize = true,
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                    ForeColor = Brown, Margin = new Padding(0, 0, 0, Dpi.Px(4))
                });

            TableLayoutPanel g = new TableLayoutPanel {
                ColumnCount = 3, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0)
            };
            // mln adds a control spanning all three grid columns and counts it as one row.
            for (int c = 0; c < 3; c++) g.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Counts rendered rows only; dep rows and rows whose tiles are missing do not count,
            // and a section with zero rows returns null and is omitted.
            int rows = 0;
            Action<Control> mln = c => {
                g.Controls.Add(c); g.SetColumnSpan(c, 3); rows++;
            };
            FlowLayoutPanel hub = null;     // horizontal box for "selection sets" hub buttons

            foreach (KtLayouts.Row r in s.Rows) {
                // The hub run breaks on any row that is not a single-key "f" row for a button,
                // including dep rows. Consecutive button rows therefore share one wrapping panel.
                KtDclNode only = r.Kind == "f" && r.Keys.Length > 0 ? NodeOf(r.Keys[0]) : null;
                if (only == null || only.Type != "button") hub = null;
                // Dep rows render nothing here; they are only recorded for ApplyDeps.
                if (r.Kind == "dep") { deps.Add(r); continue; }
                // A note row is wrapped grey text across the full width.
                if (r.Kind == "n") {
                    mln(new Label {
                        Text = r.Label, AutoSize = true, ForeColor = Hint,
                        MaximumSize = new Size(Dpi.Px(420), 0),
                        Margin = new Padding(0, Dpi.Px(4), 0, Dpi.Px(2))
                    });
                    continue;
                }
                // A radio row shows its label in the first column and its radio buttons side by
                // side across the other two. Options supplies labels by position, and a missing
                // option keeps the node's own label. A tile exists for every key NodeOf found, so
                // the tiles lookup for its group cannot fail.
                if (r.Kind == "r") {
                    FlowLayoutPanel opts = new FlowLayoutPanel {
                        AutoSize = true, WrapContents = false, Margin = new Padding(0)
                    };
                    for (int i = 0; i < r.Keys.Length; i++) {
                        KtDclNode node = NodeOf(r.Keys[i]);
                        if (node == null) continue;
                        Control c = Build(WithLabel(node, i < r.Options.Length ? r.Options[i] : ""), tiles[r.Keys[i]].Group);
                        if (c != null) { opts.Controls.Add(c); placed.Add(r.Keys[i]); }
                    }
                    // A radio row whose keys are all unknown adds nothing and is not counted.
                    if (opts.Controls.Count > 0) {
                        g.Controls.Add(FieldLabel(r.Label));
                        g.Controls.Add(opts);
                        g.SetColumnSpan(opts, 2);
                        rows++;
                    }
                    continue;
                }
                // A pair row holds two inputs with fixed widths of 170 and 190 before scaling,
                // joined by Label2. Without a second tile, only the first input is shown.
                if (r.Kind == "p") {
                    KtDclNode a = r.Keys.Length > 0 ? NodeOf(r.Keys[0]) : null;
                    KtDclNode b = r.Keys.Length > 1 ? NodeOf(r.Keys[1]) : null;
                    if (a != null) {
                        FlowLayoutPanel pair = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
                        Control va = Input(a); va.Width = Dpi.Px(170);
                        pair.Controls.Add(va); placed.Add(r.Keys[0]);
                        if (b != null) {
                            pair.Controls.Add(new Label { Text = r.Label2, AutoSize = true, Margin = new Padding(Dpi.Px(10), Dpi.Px(4), Dpi.Px(6), 0) });
                            Control vb = Input(b); vb.Width = Dpi.Px(190);
                            pair.Controls.Add(vb); placed.Add(r.Keys[1]);
                        }
                        g.Controls.Add(FieldLabel(r.Label));
                        g.Controls.Add(pair);
                        g.SetColumnSpan(pair, 2);
                        rows++;
                    }
                    continue;
                }
                // A combined row holds an input in the second column, with a unit label when Unit
                // is set, and a toggle labelled with a fixed word in the third. The input is 120
                // wide with a unit and 250 without.
                if (r.Kind == "c") {
                    KtDclNode a = r.Keys.Length > 0 ? NodeOf(r.Keys[0]) : null;
                    KtDclNode b = r.Keys.Length > 1 ? NodeOf(r.Keys[1]) : null;
                    if (a != null) {
                        Control va = Input(a); va.Width = Dpi.Px(r.Unit != "" ? 120 : 250);
                        placed.Add(r.Keys[0]);
                        FlowLayoutPanel left = new FlowLayoutPanel {
                            AutoSize = true, WrapContents = false, Margin = new Padding(0)
                        };
                        left.Controls.Add(va);
                        if (r.Unit != "") left.Controls.Add(UnitLabel(r.Unit));
                        g.Controls.Add(FieldLabel(r.Label));
                        g.Controls.Add(left);

                        Control vb = b != null ? Build(WithLabel(b, "Hiện"), tiles[r.Keys[1]].Group) : null;
                        if (vb != null) {
                            vb.Margin = new Padding(Dpi.Px(8), Dpi.Px(3), 0, 0);
                            g.Controls.Add(vb);
                            placed.Add(r.Keys[1]);
                        }
                        else g.Controls.Add(new Label { AutoSize = true });
                        rows++;
                    }
                    continue;
                }

                // Every other row kind is treated as a single-key field row. Edit boxes and popups
                // use the unlabelled node, because their label goes into the first grid column.
                // Lists, buttons and other types use the copy carrying the row label.
                string key = r.Keys.Length > 0 ? r.Keys[0] : "";
                KtDclNode n2 = NodeOf(key);
                if (n2 == null) continue;
                placed.Add(key);
                KtDclNode n = WithLabel(n2, r.Label);
                switch (n2.Type) {
                    case "edit_box":
                    case "popup_list": {
                        Control c = Input(n2);
                        // Popups are always 250 wide; edit boxes are 120 when a unit follows and
                        // 250 otherwise, before scaling.
                        c.Width = Dpi.Px(n2.Type == "popup_list" ? 250 : (r.Unit != "" ? 120 : 250));
                        // An empty row label falls back to the tile's translated DCL label.
                        g.Controls.Add(FieldLabel(r.Label != "" ? r.Label : KtVi.T(n2.Label)));
                        FlowLayoutPanel pair = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
                        pair.Controls.Add(c);
                        if (r.Unit != "") pair.Controls.Add(UnitLabel(r.Unit));
                        g.Controls.Add(pair);
                        g.SetColumnSpan(pair, 2);
                        rows++;
                        break;
                    }
                    case "list_box": mln(ListField(n)); break;
                    // Consecutive button rows append to the same wrapping hub panel, capped at
                    // Dpi.Px(440) wide.
                    case "button": {
                        Button b = NewButton(n);
                        b.Margin = new Padding(0, Dpi.Px(2), Dpi.Px(6), Dpi.Px(4));
                        if (hub == null) {
                            hub = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new Size(Dpi.Px(440), 0), Margin = new Padding(0) };
                            mln(hub);
                        }
                        hub.Controls.Add(b);
                        break;
                    }
                    default: {
                        Control c = Build(n, tiles[key].Group);
                        if (c != null) mln(c);
                        break;
                    }
                }
            }
            if (rows == 0) return null;

            outer.Controls.Add(g);
            outer.Paint += (o, e) => {
                using (Pen p = new Pen(Color.FromArgb(200, 204, 210)))
                    e.Graphics.DrawRectangle(p, 0, 0, outer.Width - 1, outer.Height - 1);
            };
            return outer;
        }

        /// Widgets that no layout row referenced are stacked here so the UI stays complete.
        private Control Leftovers() {
            // Collects tiles that no row placed and that are not footer keys, skipping buttons,
            // radio hosts, text and images. Radio buttons of the same group merge into one "r"
            // row, and each other tile gets its own "f" row.
            KtLayouts.Section misc = new KtLayouts.Section { Title = "Khác" };
            foreach (KtTile t in model.Tiles) {
                if (placed.Contains(t.Key) || Fixed.Contains(t.Key)) continue;
                if (t.Kind == "button" || KtDclModel.IsRadioHost(t.Kind) || t.Kind == "text" || t.Kind == "image") continue;
                if (t.Kind == "radio_button") {
                    // Radio rows are matched by the group of their first key, so a second radio of
                    // a group appends to the row made by the first.
                    KtLayouts.Row same = misc.Rows.FirstOrDefault(x => x.Kind == "r" && tiles[x.Keys[0]].Group == t.Group);
                    if (same != null) same.Keys = same.Keys.Concat(new[] { t.Key }).ToArray();
                    else misc.Rows.Add(new KtLayouts.Row { Kind = "r", Keys = new[] { t.Key } });
                }
                else misc.Rows.Add(new KtLayouts.Row { Kind = "f", Keys = new[] { t.Key } });
            }
            // Unplaced hub buttons get a section of their own. Other unplaced buttons are left for
            // the footer loop.
            KtLayouts.Section hubs = new KtLayouts.Section { Title = "Lệnh cùng nhóm" };
            foreach (KtTile t in model.Tiles)
                if (t.Kind == "button" && IsHub(t.Key) && !placed.Contains(t.Key))
                    hubs.Rows.Add(new KtLayouts.Row { Kind = "f", Keys = new[] { t.Key } });
            List<KtLayouts.Section> cols = new List<KtLayouts.Section>();
            if (misc.Rows.Count > 0) cols.Add(misc);
            if (hubs.Rows.Count > 0) cols.Add(hubs);
            // Both sections go into one column rendered by TabBody. SectionCard then marks their
            // keys as placed, which keeps them out of the footer.
            return cols.Count == 0 ? null : TabBody(new KtLayouts.Tab { Cols = new List<List<KtLayouts.Section>> { cols } });
        }

        // --- DCL -> controls ------------------------------------------

        private static bool Boxed(string t) { return t.StartsWith("boxed_", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Any type ending in "column", plus dialog and paragraph, stacks top-down; rows,
        /// concatenations and boxed rows flow left to right. Build passes a lowercased type, so the
        /// exact dialog and paragraph comparisons hold there.
        /// </summary>
        private static bool Vertical(string t) { return t.EndsWith("column", StringComparison.OrdinalIgnoreCase) || t == "dialog" || t == "paragraph"; }

        /// <summary>
        /// Only labelled edit boxes and popups go into the aligned label grid; unlabelled ones are
        /// built bare through Build.
        /// </summary>
        private static bool IsField(KtDclNode n) {
            return (n.Type == "edit_box" || n.Type == "popup_list") && n.Label != "";
        }

        private static bool IsHub(string key) {
            return key != null && key.StartsWith("hub_", StringComparison.OrdinalIgnoreCase);
        }

        /// A column holding "Selection sets" hub buttons is one contiguous wrapping row,
        /// not a tower of separate buttons.
        private Control Stack(KtDclNode n, bool vertical, string group) {
            // Children flow in one direction without wrapping; the panel has no margin or padding
            // of its own, leaving spacing to the children.
            FlowLayoutPanel p = new FlowLayoutPanel {
                FlowDirection = vertical ? FlowDirection.TopDown : FlowDirection.LeftToRight,
                WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0), Padding = new Padding(0)
            };
            // A radio host sets the group for every radio below it. The group is the host key, or
            // "#" plus the node's hash code when the host is keyless; nested non-radio containers
            // pass the group on unchanged.
            if (KtDclModel.IsRadioHost(n.Type)) group = n.Key != "" ? n.Key : "#" + n.GetHashCode();
            TableLayoutPanel grid = null;
            FlowLayoutPanel hubs = null;
            foreach (KtDclNode k in n.Kids) {
                // All hub buttons among these children go into one bordered, wrapping box, created
                // where the first hub button appears.
                if (k.Type == "button" && IsHub(k.Key)) {
                    if (hubs == null) {
                        FlowLayoutPanel box = new FlowLayoutPanel {
                            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
                            Margin = new Padding(0, Dpi.Px(6), 0, Dpi.Px(4)),
                            Padding = new Padding(Dpi.Px(8), Dpi.Px(4), Dpi.Px(8), Dpi.Px(6))
                        };
                        box.Controls.Add(new Label {
                            Text = "LỆNH CÙNG NHÓM", AutoSize = true, Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                            ForeColor = Brown, Margin = new Padding(0, 0, 0, Dpi.Px(4))
                        });
                        hubs = new FlowLayoutPanel { AutoSize = true, WrapContents = true, MaximumSize = new Size(Dpi.Px(460), 0), Margin = new Padding(0) };
                        box.Controls.Add(hubs);
                        box.Paint += (s, e) => {
                            using (Pen hp = new Pen(Color.FromArgb(200, 204, 210)))
                                e.Graphics.DrawRectangle(hp, 0, 0, box.Width - 1, box.Height - 1);
                        };
                        p.Controls.Add(box);
                    }
                    Button b = NewButton(k);
                    b.Margin = new Padding(0, Dpi.Px(2), Dpi.Px(6), Dpi.Px(4));
                    hubs.Controls.Add(b);
                    continue;
                }
                // Tile columns align like a real grid: labels in the first column, fields
                // in the second; anything else takes the full width
                if (vertical && IsField(k)) {
                    // Consecutive fields share one two-column grid.
                    if (grid == null) {
                        grid = new TableLayoutPanel {
                            ColumnCount = 2, AutoSize = true,
                            AutoSizeMode = AutoSizeMode.GrowAndShrink,
                            Margin = new Padding(0, Dpi.Px(1), 0, Dpi.Px(1))
                        };
                        grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                        grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                        p.Controls.Add(grid);
                    }
                    // Input returns the bare control, so the label is made here and lands in the
                    // grid's first column.
                    Control c = Input(k);
                    Label l = new Label {
                        Text = KtVi.T(k.Label), AutoSize = true, MaximumSize = new Size(Dpi.Px(300), 0),
                        Anchor = AnchorStyles.Left,
                        Margin = new Padding(0, Dpi.Px(4), Dpi.Px(8), Dpi.Px(2))
                    };
                    grid.Controls.Add(l);
                    grid.Controls.Add(c);
                    continue;
                }
                // Any non-field child resets the grid, so a later field starts a new grid below
                // that child.
                grid = null;
                Control built = Build(k, group);
                if (built != null) p.Controls.Add(built);
            }
            return p;
        }

        private Control Build(KtDclNode n, string group) {
            // Types are compared in lowercase. Containers go to Stack, boxed containers to Card,
            // and leaf types to their own control.
            string t = n.Type.ToLowerInvariant();
            if (t == "row" || t == "column" || t == "radio_row" || t == "radio_column" ||
                t == "concatenation" || t == "paragraph" || t == "dialog")
                return Stack(n, Vertical(t), group);
            if (Boxed(t)) return Card(n, Vertical(t), group);

            switch (t) {
                case "edit_box":
                case "popup_list": {
                    Control c = Input(n);
                    // Unlabelled inputs are returned bare; labelled ones sit next to their label
                    // in a small flow.
                    if (n.Label == "") return c;
                    Label l = new Label { Text = KtVi.T(n.Label), AutoSize = true,
                        Margin = new Padding(0, Dpi.Px(4), Dpi.Px(6), 0) };
                    FlowLayoutPanel r = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, Dpi.Px(2), Dpi.Px(8), Dpi.Px(2)) };
                    r.Controls.Add(l); r.Controls.Add(c);
                    return r;
                }
                case "list_box": return ListField(n);
                case "toggle": {
                    CheckBox cb = new CheckBox {
                        Text = KtVi.T(n.Label), AutoSize = true, MaximumSize = new Size(Dpi.Px(420), 0),
                        Margin = new Padding(0, Dpi.Px(2), Dpi.Px(8), Dpi.Px(2))
                    };
                    Reg(n, cb);
                    // Raises reason 1 through Changed, which also reapplies dependencies; while
                    // quiet or busy, it stays silent.
                    cb.CheckedChanged += (s, e) => Changed(n.Key, 1);
                    return cb;
                }
                case "radio_button": {
                    RadioButton rb = new RadioButton {
                        Text = KtVi.T(n.Label), AutoSize = true,
                        Margin = new Padding(0, Dpi.Px(2), Dpi.Px(10), Dpi.Px(2))
                    };
                    // Keyless radios are not registered but still join their group, with an empty
                    // Tag.
                    if (n.Key != "") Reg(n, rb);
                    List<Control> g;
                    if (!radios.TryGetValue(group, out g)) radios[group] = g = new List<Control>();
                    g.Add(rb);
                    rb.Tag = n.Key;
                    // Fires only when the button becomes checked, not when it is unchecked. It
                    // raises the button's own key and, when the group is also a tile key, the
                    // group key, so "#" groups are never raised.
                    rb.CheckedChanged += (s, e) => {
                        if (!rb.Checked || quiet) return;
                        if (n.Key != "") Changed(n.Key, 1);
                        if (tiles.ContainsKey(group)) Changed(group, 1);
                    };
                    return rb;
                }
                case "button": return NewButton(n);
                case "text":
                case "text_part": {
                    Label l = new Label {
                        Text = KtVi.T(n.Label), AutoSize = true,
                        Margin = new Padding(0, Dpi.Px(2), 0, Dpi.Px(2))
                    };
                    // Width is read as units of 7 pixels. For example, width 40 gives a maximum of
                    // max(240, 280) = 280 and a minimum of min(460, 210) = 210 before Dpi.Px;
                    // without a width, the maximum is 460 and there is no minimum.
                    double dlu = n.Num("width", 0);
                    l.MaximumSize = new Size(Dpi.Px(dlu > 0 ? (int)Math.Max(240, dlu * 7) : 460), 0);
                    if (dlu > 0) l.MinimumSize = new Size(Dpi.Px((int)Math.Min(460, dlu * 7 * 0.75)), 0);
                    // The error key shows bold in the error colour; keyless or labelled text is
                    // greyed; keyed text with an empty label keeps the default colour.
                    if (n.Key == "error") {
                        l.ForeColor = Err;
                        l.Font = new Font(Font, FontStyle.Bold);
                    }
                    else if (n.Key == "" || n.Label != "") l.ForeColor = Hint;
                    if (n.Key != "") Reg(n, l);
                    return l;
                }
                case "image":
                case "image_button": {
                    // A tile's W and H are used as given, without Dpi.Px. Otherwise the size comes
                    // from the attributes: the defaults are 20×7 = 140 by 8×13 = 104 before
                    // scaling. The colour attribute is an index passed to KtAci.Of.
                    KtTile rt;
                    tiles.TryGetValue(n.Key, out rt);
                    KtImage img = new KtImage {
                        Width = rt != null ? rt.W : Dpi.Px((int)(n.Num("width", 20) * 7)),
                        Height = rt != null ? rt.H : Dpi.Px((int)(n.Num("height", 8) * 13)),
                        BackColor = KtAci.Of((int)n.Num("color", 0)),
                        Margin = new Padding(0, Dpi.Px(2), 0, Dpi.Px(4))
                    };
                    if (n.Key != "") Reg(n, img);
                    // Only image buttons react to clicks, raising reason 1; Raise ignores an empty
                    // key.
                    if (t == "image_button") {
                        img.Cursor = Cursors.Hand;
                        img.Click += (s, e) => Raise(n.Key, 1);
                    }
                    return img;
                }
                // Spacer defaults are 7 pixels wide and 6 pixels high before scaling (0.5×13
                // truncated).
                case "spacer":
                case "spacer_0":
                case "spacer_1":
                    return new Panel {
                        Width = Dpi.Px((int)(n.Num("width", 1) * 7)),
                        Height = Dpi.Px((int)(n.Num("height", 0.5) * 13)),
                        Margin = new Padding(0)
                    };
                case "slider": {
                    // The slider range defaults to 0 to 10000, and every value change raises
                    // reason 1.
                    TrackBar tb = new TrackBar {
                        Minimum = (int)n.Num("min_value", 0),
                        Maximum = (int)n.Num("max_value", 10000),
                        Width = Dpi.Px(200), TickStyle = TickStyle.None
                    };
                    Reg(n, tb);
                    tb.ValueChanged += (s, e) => Changed(n.Key, 1);
                    return tb;
                }
                default:
                    // An unknown type with children is stacked vertically; an unknown leaf gives
                    // null, which every caller skips.
                    return n.Kids.Count > 0 ? Stack(n, true, group) : null;
            }
        }

        /// <summary>
        /// A boxed container with an uppercase translated heading over its stacked children.
        /// </summary>
        private Control Card(KtDclNode n, bool vertical, string group) {
            FlowLayoutPanel outer = new FlowLayoutPanel {
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(Dpi.Px(8), Dpi.Px(6), Dpi.Px(8), Dpi.Px(8)),
                Margin = new Padding(0, Dpi.Px(4), Dpi.Px(8), Dpi.Px(6))
            };
            if (n.Label != "")
                outer.Controls.Add(new Label {
                    Text = KtVi.T(n.Label).ToUpper(CultureInfo.CurrentCulture), AutoSize = true,
                    Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                    ForeColor = Brown, Margin = new Padding(0, 0, 0, Dpi.Px(4))
                });
            Control body = Stack(n, vertical, group);
            outer.Controls.Add(body);
            outer.Paint += (s, e) => {
                using (Pen p = new Pen(Color.FromArgb(200, 204, 210)))
                    e.Graphics.DrawRectangle(p, 0, 0, outer.Width - 1, outer.Height - 1);
            };
            return outer;
        }

        private Control Input(KtDclNode n) {
            // Popup width is edit_width×8 when set; otherwise (width − 0.6 per label character)×7,
            // at least 140; otherwise 180, and never more than 420. For example, width 30 with a
            // 10-character label gives (30 − 6)×7 = 168.
            if (n.Type == "popup_list") {
                double ew = n.Num("edit_width", 0);
                double width = n.Num("width", 0);
                int px = ew > 0 ? (int)(ew * 8) : width > 0 ? (int)Math.Max(140, (width - n.Label.Length * 0.6) * 7) : 180;
                ComboBox c = new ComboBox {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Width = Dpi.Px(Math.Min(px, 420)),
                    Margin = new Padding(0, Dpi.Px(1), 0, Dpi.Px(1))
                };
                Reg(n, c);
                c.SelectedIndexChanged += (s, e) => Changed(n.Key, 1);
                return c;
            }
            double widthE = n.Num("edit_width", 0);
            double widthV = n.Num("width", 0);
            // Edit width is edit_width×8 when set; otherwise (width − label length)×7, at least
            // 80; otherwise 120, clamped to 60..420. For example, width 30 with a 10-character
            // label gives 140.
            int px2 = widthE > 0 ? (int)(widthE * 8) : widthV > 0 ? (int)Math.Max(80, (widthV - n.Label.Length) * 7) : 120;
            TextBox t = new TextBox {
                Width = Dpi.Px(Math.Min(Math.Max(px2, 60), 420)),
                Margin = new Padding(0, Dpi.Px(1), 0, Dpi.Px(1))
            };
            // A positive edit_limit caps the characters that can be typed; 0 or a missing value
            // leaves the default.
            int lim = (int)n.Num("edit_limit", 0);
            if (lim > 0) t.MaxLength = lim;
            Reg(n, t);
            // Text edits do not raise directly: they record the key and restart the debounce
            // timer. Changes made while quiet or during Raise are ignored.
            t.TextChanged += (s, e) => {
                if (quiet || busy) return;
                pending = n.Key;
                deb.Stop(); deb.Start();
            };
            // Leaving the box raises a pending edit at once, without waiting for the timer.
            t.Leave += (s, e) => Flush();
            return t;
        }

        private Control ListField(KtDclNode n) {
            FlowLayoutPanel f = new FlowLayoutPanel {
                FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
                Margin = new Padding(0, Dpi.Px(2), Dpi.Px(8), Dpi.Px(2))
            };
            if (n.Label != "")
                f.Controls.Add(new Label { Text = KtVi.T(n.Label), AutoSize = true, Margin = new Padding(0, 0, 0, Dpi.Px(2)) });
            // Width is max(200, width×7) and height max(60, height×16), so the defaults are 280 by
            // 128 before scaling. multiple_select switches to extended multi-selection.
            ListBox lb = new ListBox {
                IntegralHeight = false, HorizontalScrollbar = true,
                Width = Dpi.Px((int)Math.Max(200, n.Num("width", 40) * 7)),
                Height = Dpi.Px((int)Math.Max(60, n.Num("height", 8) * 16)),
                SelectionMode = n.Flag("multiple_select") ? SelectionMode.MultiExtended : SelectionMode.One
            };
            string tabs = n.Get("tabs", "");
            // Tab stops are space-separated numbers times 4, such as "10 25" giving 40 and 100;
            // tokens that do not parse are skipped.
            if (tabs != "") {
                lb.UseTabStops = true;
                lb.UseCustomTabOffsets = true;
                double v;
                foreach (string key in tabs.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    if (double.TryParse(key, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                        lb.CustomTabOffsets.Add((int)(v * 4));
            }
            Reg(n, lb);
            lb.SelectedIndexChanged += (s, e) => Changed(n.Key, 1);
            // A double-click raises reason 4 directly, without the quiet check or the dependency
            // pass that Changed adds.
            lb.DoubleClick += (s, e) => Raise(n.Key, 4);
            f.Controls.Add(lb);
            return f;
        }

        private Button NewButton(KtDclNode n) {
            // The minimum width is max(84, width×7) before scaling, so short captions still give
            // uniform buttons.
            Button b = new Button {
                Text = KtVi.T(n.Label), AutoSize = true,
                MinimumSize = new Size(Dpi.Px((int)Math.Max(84, n.Num("width", 0) * 7)), Dpi.Px(28)),
                Margin = new Padding(0, Dpi.Px(6), Dpi.Px(8), Dpi.Px(2)),
                Padding = new Padding(Dpi.Px(6), 0, Dpi.Px(6), 0)
            };
            // The accept key gets the default styling even without is_default, but only is_default
            // makes the button the form's AcceptButton. When several buttons qualify, the last one
            // built holds AcceptButton or CancelButton.
            if (n.Flag("is_default") || n.Key == "accept") {
                b.BackColor = Brown; b.ForeColor = Color.White;
                b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderColor = Brown;
                if (n.Flag("is_default")) AcceptButton = b;
            }
            if (n.Flag("is_cancel")) CancelButton = b;
            if (n.Key != "") Reg(n, b);
            // A pending text edit is flushed first, so the script gets that edit as a reason-2
            // event before the click.
            b.Click += (s, e) => { Flush(); Raise(n.Key, 1); };
            return b;
        }

        private void Reg(KtDclNode n, Control c) { if (n.Key != "" && !ctl.ContainsKey(n.Key)) ctl[n.Key] = c; }

        // --- programmatic API -----------------------------------------

        public void SetValue(string key, string v) {
            // The value is always stored in raw, even with no control. The caller's quiet state is
            // saved and restored, so nested calls from Apply keep the outer muting.
            v = v ?? ""; raw[key] = v;
            bool was = quiet; quiet = true;
            try {
                Control c;
                if (ctl.TryGetValue(key, out c)) {
                    if (c is TextBox) {
                        TextBox t = (TextBox)c; t.Text = v;
                        // A text box widens to fit the new text plus a small margin, up to
                        // Dpi.Px(420); it never shrinks.
                        int need = TextRenderer.MeasureText(v, t.Font).Width + Dpi.Px(14);
                        if (need > t.Width) t.Width = Math.Min(need, Dpi.Px(420));
                    }
                    else if (c is CheckBox) ((CheckBox)c).Checked = v == "1";
                    else if (c is RadioButton) ((RadioButton)c).Checked = v == "1";
                    else if (c is ComboBox) {
                        ComboBox b = (ComboBox)c;
                        int i;
                        // A valid index selects that item; an empty string with items clears the
                        // selection to -1; anything else keeps the current choice. For example,
                        // "5" with 3 items leaves the selection unchanged.
                        b.SelectedIndex = int.TryParse(v, out i) && i >= 0 && i < b.Items.Count ? i
                            : (b.Items.Count > 0 && v == "" ? -1 : b.SelectedIndex);
                    }
                    else if (c is ListBox) {
                        ListBox b = (ListBox)c; b.ClearSelected();
                        // The value is a space-separated index list; out-of-range or non-numeric
                        // parts are ignored. For example, "0 2 9" with 3 items selects 0 and 2.
                        foreach (string part in v.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) {
                            int i;
                            if (int.TryParse(part, out i) && i >= 0 && i < b.Items.Count) b.SetSelected(i, true);
                        }
                    }
                    else if (c is TrackBar) {
                        int i;
                        // Slider values are clamped into the slider's range; non-numeric values
                        // are ignored.
                        if (int.TryParse(v, out i)) ((TrackBar)c).Value = Math.Max(((TrackBar)c).Minimum, Math.Min(((TrackBar)c).Maximum, i));
                    }
                    else if (c is Label) c.Text = KtVi.T(v);   // preview / caption updates from script
                }
                List<Control> g;
                // For a group key, the button whose Tag equals the value is checked and the others
                // cleared, so an unknown value leaves none checked.
                if (radios.TryGetValue(key, out g))
                    foreach (Control rc in g) ((RadioButton)rc).Checked = (string)rc.Tag == v;
            } finally { quiet = was; }
        }

        public string ValueOf(string key) {
            List<Control> g;
            // Groups are read first: the value is the checked button's key, or "" when none is
            // checked.
            if (radios.TryGetValue(key, out g)) {
                Control sel = g.FirstOrDefault(x => ((RadioButton)x).Checked);
                return sel != null ? (string)sel.Tag : "";
            }
            Control c;
            if (!ctl.TryGetValue(key, out c)) {
                string o;
                return raw.TryGetValue(key, out o) ? o : "";
            }
            if (c is TextBox) return ((TextBox)c).Text;
            if (c is CheckBox) return ((CheckBox)c).Checked ? "1" : "0";
            if (c is RadioButton) return ((RadioButton)c).Checked ? "1" : "0";
            // Popups report the selected index as invariant text, or "" with no selection; lists
            // report their selected indices joined by spaces, such as "0 2".
            if (c is ComboBox) return ((ComboBox)c).SelectedIndex >= 0 ? ((ComboBox)c).SelectedIndex.ToString(CultureInfo.InvariantCulture) : "";
            if (c is ListBox) return string.Join(" ", ((ListBox)c).SelectedIndices.Cast<int>().Select(i => i.ToString(CultureInfo.InvariantCulture)));
            if (c is TrackBar) return ((TrackBar)c).Value.ToString(CultureInfo.InvariantCulture);
            // Buttons, labels and images fall back to the last value set through SetValue.
            string o2;
            return raw.TryGetValue(key, out o2) ? o2 : "";
        }

        /// <summary>
        /// Items are always recorded, even when no control has this key.
        /// </summary>
        public void SetItems(string key, List<string> items) {
            lists[key] = items;
            Control c;
            if (!ctl.TryGetValue(key, out c)) return;   // recorded for open; built later
            bool was = quiet; quiet = true;
            try {
                if (c is ComboBox) {
                    ComboBox b = (ComboBox)c;
                    // Items are translated with KtVi.T, and the first one is selected while quiet,
                    // so repopulating raises no event.
                    b.BeginUpdate(); b.Items.Clear();
                    foreach (string it in items) b.Items.Add(KtVi.T(it));
                    b.EndUpdate();
                    if (b.Items.Count > 0) b.SelectedIndex = 0;
                    // size the drop list to the widest entry, in screen pixels
                    int wide = b.Width;
                    using (Graphics g = b.CreateGraphics()) {
                        foreach (object o in b.Items) wide = Math.Max(wide, (int)g.MeasureString((string)o, b.Font).Width + Dpi.Px(24));
                    }
                    b.DropDownWidth = Math.Min(wide, Dpi.Px(640));
                }
                else if (c is ListBox) {
                    ListBox b = (ListBox)c;
                    b.BeginUpdate(); b.Items.Clear();
                    foreach (string it in items) b.Items.Add(KtVi.T(it));
                    b.EndUpdate();
                }
            } finally { quiet = was; }
        }

        /// <summary>
        /// Covers both a single registered control and every radio button of a group with that key.
        /// </summary>
        private void Enable(string key, bool on) {
            Control c;
            if (ctl.TryGetValue(key, out c)) c.Enabled = on;
            List<Control> g;
            if (radios.TryGetValue(key, out g)) foreach (Control c2 in g) c2.Enabled = on;
        }

        /// <summary>
        /// Alternating key and value for every input tile in model order, such as ["w", "12",
        /// "mode", "1"].
        /// </summary>
        private List<string> Flat() {
            List<string> t = new List<string>();
            foreach (KtTile k in model.Tiles) {
                if (!KtDclModel.IsInput(k.Kind)) continue;
                t.Add(k.Key); t.Add(ValueOf(k.Key));
            }
            return t;
        }

        /// <summary>
        /// Dependencies are reapplied after the script replies, so dependent controls follow the
        /// new radio state.
        /// </summary>
        private void Changed(string key, int reason) {
            if (quiet || busy || key == "") return;
            Raise(key, reason);
            ApplyDeps();
        }

        private void Flush() {
            deb.Stop();
            // pending is cleared before raising, so a flush triggered during Raise cannot send the
            // same edit twice.
            if (pending != null) { string k = pending; pending = null; Raise(k, 2); }
        }

        private void Raise(string key, int reason) {
            // Nested events while busy, empty keys and a disposed form are dropped.
            if (busy || key == null || key == "" || IsDisposed) return;
            busy = true;
            try {
                Trace("su kien " + model.Name + " " + key + " (" + reason + ")");
                List<object> res = null;
                if (ev != null) res = ev(key, ValueOf(key), reason, Flat());
                else if (key == "accept") Status = 1;
                else if (key == "cancel") Status = 0;
                // The reply is applied while busy is still set, so change events it triggers do
                // not loop back to the script.
                if (res != null) Apply(res);
                Trace("  -> " + (res == null ? "null" : res.Count + " muc" + (res.Count <= 12
                    ? " [" + string.Join(" ", res.Select(o => S(o))) + "]" : "")) + ", trang thai " + Status);
            } catch (Exception ex) {
                // An exception from the callback or from Apply is shown in the error control, when
                // there is one, and traced; the dialog stays open.
                Control e;
                if (ctl.TryGetValue("error", out e)) e.Text = "Lỗi: " + ex.Message;
                Trace("loi su kien " + key + ": " + ex);
            } finally { busy = false; }
            Trace("  dong? status=" + Status + " visible=" + Visible + " closing=" + closing);
            // The close check runs after busy is cleared. It closes only a visible form that is
            // not already closing, so hidden script runs leave closing to their caller, which
            // checks Status.
            if (Status >= 0 && Visible && !closing) { DialogResult = DialogResult.OK; Close(); }
        }

        /// Opt-in event trace: set VNM_UI_SHOT to a folder to switch it on.
        public static void Trace(string s) {
            string d = Environment.GetEnvironmentVariable("VNM_UI_SHOT");
            if (string.IsNullOrEmpty(d)) return;
            // Trace write failures are swallowed so tracing can never break the dialog.
            try { File.AppendAllText(Path.Combine(d, "ui_trace.txt"), DateTime.Now.ToString("HH:mm:ss.fff") + " " + s + Environment.NewLine); } catch { }
        }

        // --- script replies -------------------------------------------

        private static string S(object o) { return o == null ? "" : Convert.ToString(o, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Values go through double before int, so "3.0" gives 3; anything that fails to convert
        /// gives 0.
        /// </summary>
        private static int I(object o) { try { return Convert.ToInt32(Convert.ToDouble(o, CultureInfo.InvariantCulture)); } catch { return 0; } }

        public void Apply(List<object> f) {
            int i = 0;
            // Updates run muted so they are not echoed back to the script. A list shorter than an
            // opcode's arguments throws, which Raise catches and shows in the error control.
            quiet = true;
            try {
                while (i < f.Count) {
                    string op = S(f[i++]);
                    switch (op) {
                        case "V": { string k = S(f[i++]); SetValue(k, S(f[i++])); } break;
                        case "E": { string k = S(f[i++]); Enable(k, I(f[i++]) != 0); } break;
                        case "L": {
                            string k = S(f[i++]); int n = I(f[i++]);
                            List<string> items = new List<string>();
                            for (int x = 0; x < n; x++) items.Add(S(f[i++]));
                            SetItems(k, items);
                            break;
                        }
                        case "I": {
                            string k = S(f[i++]); int n = I(f[i++]);
                            List<int[]> ops = new List<int[]>();
                            for (int x = 0; x < n; x++) {
                                int[] o = new int[6];
                                for (int z = 0; z < 6; z++) o[z] = I(f[i++]);
                                ops.Add(o);
                            }
                            Control c;
                            // Image drawing lists reach only KtImage controls, which are then
                            // repainted.
                            if (ctl.TryGetValue(k, out c) && c is KtImage) { ((KtImage)c).Ops = ops; c.Invalidate(); }
                            break;
                        }
                        case "F": {
                            string k = S(f[i++]);
                            Control c; if (!ctl.TryGetValue(k, out c)) break;
                            // Focus is posted with BeginInvoke so it runs after the current event
                            // finishes.
                            BeginInvoke((Action)(() => c.Focus()));
                            break;
                        }
                        case "D": Status = I(f[i++]); break;
                        case "A": {
                            int n = I(f[i++]);   // triplets: op, target, value
                            auto = new List<object>();
                            for (int x = 0; x < 3 * n; x++) auto.Add(f[i++]);
                            break;
                        }
                        default: break;
                    }
                }
            } finally { quiet = false; }
            ApplyDeps();
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            // KeyPreview routes Escape here. It closes the form only when no cancel button exists;
            // otherwise normal CancelButton handling applies.
            if (e.KeyCode == Keys.Escape && CancelButton == null) { e.Handled = true; Close(); return; }
            base.OnKeyDown(e);
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // Small screens (laptops at 125-150% scaling) can't show a tall dialog in one go:
            // wrap the tallest columns into extra side-by-side columns until it fits.
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            if (Height > wa.Height) WrapTall(wa.Height);
            // Still larger than the screen: cap the dialog to the working area, centre it
            // and let it scroll
            if (Height > wa.Height || Width > wa.Width) {
                int w = Width, h = Height;
                AutoSize = false;
                AutoScroll = true;
                // A vertical scroll bar width is added only when the height is capped, so the
                // content does not lose width to the scroll bar.
                Size = new Size(Math.Min(w + (h > wa.Height ? SystemInformation.VerticalScrollBarWidth : 0), wa.Width),
                    Math.Min(h, wa.Height));
                Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + (wa.Height - Height) / 2);
                AutoScrollPosition = new Point(0, 0);
            }
            // A recorded script starts 1.5 seconds after showing, on a one-shot timer that
            // disposes itself.
            if (auto != null) {
                Timer tm = new Timer { Interval = 1500 };
                tm.Tick += (s, a) => { tm.Stop(); tm.Dispose(); RunScript(); };
                tm.Start();
            }
        }

        /// Keeps the current scroll position when a control receives focus.
        protected override Point ScrollToControl(Control c) { return DisplayRectangle.Location; }

        /// Runs the dialog's action script without showing the window.
        /// Returns true when the script closed the dialog.
        public bool RunScriptHidden() {
            // Without an "A" reply there is nothing to run. Otherwise the handles and layout are
            // created without showing the form; Raise will not close a hidden form, so the result
            // is read from Status.
            if (auto == null) return false;
            CreateControl();
            PerformLayout();
            RunScript();
            return Status >= 0;
        }

        private void WrapTall(int screenH) {
            // A flow with 3+ vertical children is a stack of section cards: cap it to the
            // screen and let the FlowLayoutPanel place the overflow in a new column.
            List<FlowLayoutPanel> cols = new List<FlowLayoutPanel>();
            Action<Control> walk = null;
            walk = c => {
                foreach (Control k in c.Controls) {
                    FlowLayoutPanel f = k as FlowLayoutPanel;
                    if (f != null && f.FlowDirection == FlowDirection.TopDown && f.Controls.Count >= 3)
                        cols.Add(f);
                    walk(k);
                }
            };
            walk(this);
            // The tallest columns are tried first, and the loop stops once the form fits. The cap
            // is the screen height minus the rest of the form minus a margin: with a 900 screen, a
            // 1200 form and a 1000 column, it is 900 − 200 − Dpi.Px(24). Columns whose cap would
            // fall below Dpi.Px(240) are skipped.
            foreach (FlowLayoutPanel f in cols.OrderByDescending(x => x.Height)) {
                if (Height <= screenH) break;
                int cap = screenH - (Height - f.Height) - Dpi.Px(24);
                if (cap < Dpi.Px(240)) continue;
                SuspendLayout();
                f.WrapContents = true;
                f.MaximumSize = new Size(0, cap);
                ResumeLayout(true);
                PerformLayout();
            }
        }

        private void RunScript() {
            // auto is cleared before running so the script cannot start twice, for example from
            // both OnShown and RunScriptHidden.
            List<object> dialogAction = auto;
            auto = null;
            // Steps run in triplets; a trailing incomplete triplet is ignored, and the run stops
            // once the form is disposed.
            for (int i = 0; i + 2 < dialogAction.Count && !IsDisposed; i += 3) {
                string op = S(dialogAction[i]), target = S(dialogAction[i + 1]), val = S(dialogAction[i + 2]);
                Trace("kich ban " + model.Name + ": " + op + " " + target + " " + val);
                Refresh();
                if (op == "set") {
                    SetValue(target, val);
                    // A set step mimics user input: text boxes raise reason 2 like a debounced
                    // edit, and other controls raise reason 1.
                    Raise(target, ctl.ContainsKey(target) && ctl[target] is TextBox ? 2 : 1);
                }
                else if (op == "click") Raise(target, 1);
                else if (op == "shot") PaintTo(target);
                // The script stops as soon as any step gives the dialog a status.
                if (Status >= 0) return;
            }
        }

        /// <summary>
        /// Captures the form at its current size through UiCmds.Snap and saves it as PNG; any
        /// failure is ignored.
        /// </summary>
        public void PaintTo(string png) {
            try {
                Refresh();
                using (Bitmap b = new Bitmap(Width, Height)) {
                    UiCmds.Snap(this, b, new Rectangle(0, 0, Width, Height));
                    b.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                }
            } catch { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            Trace("FormClosing " + model.Name + " status=" + Status + " reason=" + e.CloseReason);
            // closing is set first so that the cancel raised below cannot call Close again.
            closing = true;
            // A form closed without a status first sends any pending text edit, then raises cancel
            // when that tile exists and no event is running, and finally forces Status to 0.
            if (Status < 0) {
                Flush();
                if (Status < 0 && tiles.ContainsKey("cancel") && !busy) Raise("cancel", 1);
                if (Status < 0) Status = 0;
            }
            deb.Stop();
            base.OnFormClosing(e);
        }
    }
}
