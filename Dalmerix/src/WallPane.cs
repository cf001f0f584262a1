/*
 * Provides a WinForms pane that edits wall-drawing settings, stores them through DtPalette prefs,
 * and shows a live schematic preview with a one-line caption. The constructor builds the labelled
 * rows and wires every editor to Changed, which saves and redraws unless the loading flag is set.
 * FillMaterials refills the material list and then either keeps the current position or falls back
 * to LoadPrefs. LoadPrefs reads "kt_wall" and "vnm_wallqty" while loading is set, so its own
 * control writes are not saved back. Buttons go through Go, which saves before running a command.
 * WallPreview draws a corner-shaped wall band offset from a red drawing axis.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace TorvoLia
{
    internal class WallPane : PaneBase
    {
        /// <summary>
        /// Set while code fills controls so that the resulting change events do not reach Save;
        /// FillMaterials and LoadPrefs raise it and lower it again.
        /// </summary>
        private bool loading;
        private readonly TextBox width = new TextBox();
        private readonly TextBox gap = new TextBox();
        private readonly TextBox bold = new TextBox();
        private readonly TextBox hangle = new TextBox();
        private readonly TextBox pthick = new TextBox();
        private readonly TextBox height = new TextBox();
        private readonly TextBox floor = new TextBox();
        private readonly ComboBox side = new ComboBox();
        private readonly ComboBox mat = new ComboBox();
        private readonly ComboBox pside = new ComboBox();
        private readonly ComboBox qmat = new ComboBox();
        private readonly CheckBox plaster = new CheckBox();
        private readonly CheckBox qon = new CheckBox();
        private readonly WallPreview preview = new WallPreview();
        private readonly Label caption = new Label();

        public WallPane()
        {
            SuspendLayout();
            // Only these three are fixed lists; qmat is set up separately as an editable DropDown,
            // so any typed material name is accepted and tracked through TextChanged.
            foreach (ComboBox c in new[] { side, mat, pside })
            {
                c.DropDownStyle = ComboBoxStyle.DropDownList;
                c.FlatStyle = FlatStyle.Flat;
            }
            side.Items.AddRange(new object[] { "Tim tường (đối xứng)", "Tường bên trái đường vẽ", "Tường bên phải đường vẽ" });
            pside.Items.AddRange(new object[] { "Hai bên", "Bên trái hướng vẽ", "Bên phải hướng vẽ" });
            plaster.Text = "Vẽ lớp vữa trát";
            plaster.AutoSize = true;
            plaster.FlatStyle = FlatStyle.Flat;
            plaster.BackColor = DtPalette.Bg;
            qon.Text = "Gắn cao / tầng khi vẽ tường";
            qon.AutoSize = true;
            qon.FlatStyle = FlatStyle.Flat;
            qon.BackColor = DtPalette.Bg;
            qmat.DropDownStyle = ComboBoxStyle.DropDown;
            qmat.FlatStyle = FlatStyle.Flat;
            qmat.Items.AddRange(new object[] { "GACH", "GACH ONG", "GACH DAC", "GACH BLOCK", "BE TONG", "BTCT", "DA" });
            Add(Banner("Tường"));
            Section("1. THÔNG SỐ TƯỜNG");
            Row("Bề dày (mm)", width);
            Row("Chiều cao (mm)", height);
            Row("Vẽ theo", side);
            Row("Vật liệu", mat);
            Row("Bước / tỉ lệ mẫu", gap);
            Row("Nét đậm khi in (mm)", bold);
            Row("Góc hatch (độ)", hangle);
            Section("2. VỮA TRÁT");
            Row("", plaster);
            Row("Dày mỗi bên (mm)", pthick);
            Row("Phía trát", pside);
            Section("3. KHỐI LƯỢNG (THAY GCAO)");
            Row("", qon);
            Row("Tầng / khu vực", floor);
            Row("Vật liệu khối xây", qmat);
            Buttons(new[]
            {
                B(
                    "Gán tường đã vẽ",
                    "GCAOT",
                    ArchRibbon.ColorOf("Tường"),
                    "H↓",
                    (s, e) => Go("GCAOT")
                ),
                Cmd("Gán tay (hỏi)", "GCAO", "Khối lượng"),
            }, 2);
            Tip.SetToolTip(qon,
                "Bật: TUONG / TUONGT gắn luôn chiều cao (mục 1), tầng, vật liệu, bề dày cho tường vừa vẽ — KLKT, DGKL, KLT tính được ngay, không cần GCAO.");
            Tip.SetToolTip(floor, "Tầng / khu vực ghi vào tường (nhóm theo tầng trong bảng khối lượng), vd T1, T2, TUM.");
            Tip.SetToolTip(height, "Chiều cao khối xây của tường (mm) — dùng tính khối lượng (xây, trát, sơn).");
            Tip.SetToolTip(gap, "Bước gạch trên giấy (mm) cho vật liệu vẽ nét; tỉ lệ mẫu (1 = gốc) cho mẫu hatch.");
            Section("XEM TRƯỚC");
            preview.Height = 150;
            preview.Margin = new Padding(2);
            Add(preview);
            caption.ForeColor = DtPalette.Dim;
            caption.AutoSize = true;
            caption.Margin = new Padding(4, 2, 4, 2);
            Add(caption);
            uint accent = ArchRibbon.ColorOf("Tường");
            Section("4. VẼ / SỬA TƯỜNG");
            Buttons(new[]
            {
                B("Vẽ tường", "TUONG", accent, "T", (s, e) => Go("TUONG")),
                B("Dựng theo trục", "TUONGT", accent, "T#", (s, e) => Go("TUONGT")),
                B("Nối tường", "NTUONG", accent, "T+", (s, e) => Go("NTUONG")),
                Cmd("Tường trừ cột", "TTCOT", "Tường"),
                B("Hatch tường", "HTG", accent, "H", (s, e) => Go("HTG")),
                B("Cập nhật hatch", "CNHT", accent, "↻", (s, e) => Go("CNHT")),
                Cmd("Sửa MB chép", "SCHEP", "Tường"),
                Cmd("Co kéo tường", "KEOTUONG", "Tường"),
                Cmd("Xóa tường", "XTUONG", "Tường"),
            }, 2);
            Label note = new Label
            {
                Text = "Sửa ô nào là lưu ngay. Vẽ tường, dựng theo trục, nối tường, hatch tường — gọi từ bảng, Ribbon hay gõ lệnh — đều chạy theo thông số trên bảng (không còn hộp thoại cũ). Tường vẽ xong có luôn chiều cao / tầng / vật liệu (mục 3) để tính khối lượng; nối tường cùng chiều cao / tầng / vật liệu vẫn giữ. Cửa, ghi chú, mặt cắt… ở bảng của nhóm tương ứng (nút ↘ góc nhóm trên Ribbon).",
                ForeColor = DtPalette.Dim,
                AutoSize = true,
                MaximumSize = new Size(300, 0),
                Margin = new Padding(4, 10, 4, 4)
            };
            Add(note);
            // Keeps the wrap width of the note and caption at the client width minus 20 px, never
            // below 120; a 300 px pane gives 280.
            Resize += (s, e) =>
            {
                note.MaximumSize = new Size(Math.Max(120, ClientSize.Width - 20), 0);
                caption.MaximumSize = note.MaximumSize;
            };
            // Runs before any handler is attached; mat is still empty, so its SelectedIndex is -1
            // and FillMaterials goes on to LoadPrefs, which fills every field from stored prefs.
            FillMaterials();
            foreach (TextBox t in new[] { width, gap, bold, hangle, pthick, height, floor })
            {
                TextBox tb = t;
                tb.TextChanged += Changed;
                // SelectAll is queued rather than called directly, so it runs after the focus
                // change completes and the whole text ends up selected.
                tb.Enter += (s, e) => tb.BeginInvoke((Action)tb.SelectAll);
            }
            foreach (ComboBox c in new[] { side, mat, pside })
            {
                c.SelectedIndexChanged += Changed;
            }
            qmat.TextChanged += Changed;
            plaster.CheckedChanged += Changed;
            qon.CheckedChanged += Changed;
            ResumeLayout();
            Redraw();
        }

        /// <summary>
        /// Common handler for every editor: each edit writes all prefs at once and refreshes the
        /// preview and caption.
        /// </summary>
        private void Changed(object s, EventArgs e)
        {
            if (loading)
            {
                return;
            }
            Save();
            Redraw();
        }

        /// <summary>
        /// Writes four pref groups: "kt_wall" gets the hatch keys plus wall keys, while "kt_join"
        /// and "kt_hatch" get the same hatch-only dictionary. A failure is only logged, so the
        /// controls keep their values and nothing is rethrown.
        /// </summary>
        internal void Save()
        {
            try
            {
                DtPalette.WritePrefs("kt_wall", WallValues());
                DtPalette.WritePrefs("kt_join", HatchValues());
                DtPalette.WritePrefs("kt_hatch", HatchValues());
                // Values are trimmed text; when read back, LoadPrefs treats an empty value here as
                // missing and substitutes its default.
                DtPalette.WritePrefs("vnm_wallqty", new Dictionary<string, string>
                {
                    { "on", qon.Checked ? "1" : "0" }, { "height", height.Text.Trim() },
                    { "floor", floor.Text.Trim() }, { "material", qmat.Text.Trim() },
                });
            }
            catch (System.Exception e)
            {
                RibbonUi.Log("BLV luu: " + e.Message);
            }
        }

        private void Go(string cmd)
        {
            // Saving first means the command reads the values now on screen from prefs.
            Save();
            DtPalette.Run(cmd);
        }

        private void Redraw()
        {
            // No selection (-1) maps to index 0, which the preview draws with no fill.
            int m = Math.Max(0, mat.SelectedIndex);
            double wv, pv;
            // Commas become dots and parsing uses the invariant culture, so "200,5" and "200.5"
            // both give 200.5; text that does not parse gives 0, and the caption then reports an
            // invalid thickness.
            if (!double.TryParse(width.Text.Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out wv))
            {
                wv = 0;
            }
            if (!double.TryParse(pthick.Text.Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out pv))
            {
                pv = 0;
            }
            // With plaster unchecked the thickness sent is 0, which makes the preview skip the
            // dashed plaster lines.
            preview.Set(wv, Math.Max(0, side.SelectedIndex), m, plaster.Checked ? pv : 0,
                Math.Max(0, pside.SelectedIndex));
            string sideName = side.SelectedIndex == 1 ? "bên trái đường vẽ"
                : side.SelectedIndex == 2 ? "bên phải đường vẽ" : "tim đối xứng";
            // Built from the parsed values with format "0.#", so 200.25 shows as 200.3. The
            // height, floor and material parts use the raw trimmed text and are not validated.
            caption.Text = (wv > 0
                ? "Tường " + wv.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " mm, " + sideName
                : "Bề dày không hợp lệ")
                + (plaster.Checked && pv > 0 ? "; vữa " + pv.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                    + " mm " + (pside.SelectedIndex == 1 ? "bên trái" : pside.SelectedIndex == 2 ? "bên phải" : "hai bên")
                    : "; không vữa")
                + (mat.SelectedIndex >= 0 ? "; " + mat.Items[mat.SelectedIndex] : "")
                + (qon.Checked
                    ? "; cao " + height.Text.Trim() + " mm, tầng " + floor.Text.Trim() + ", "
                      + qmat.Text.Trim() + " (tính khối lượng)"
                    : "; không gắn chiều cao (gán sau bằng GCAO)")
                + ". Mũi tên: hướng vẽ.";
        }

        /// <summary>
        /// Adds one two-column line: a fixed 118 px label cell and the control filling the rest.
        /// Text boxes and combo boxes get the input colours, and check boxes only the foreground
        /// colour.
        /// </summary>
        private void Row(string label, Control c)
        {
            TableLayoutPanel row = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 1, 0, 1)
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            row.Controls.Add(new Label
            {
                Text = label,
                ForeColor = DtPalette.Dim,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            }, 0, 0);
            c.Dock = DockStyle.Fill;
            c.Margin = new Padding(2);
            if (c is TextBox || c is ComboBox)
            {
                c.BackColor = DtPalette.InBg;
                c.ForeColor = DtPalette.Fg;
            }
            if (c is TextBox)
            {
                ((TextBox)c).BorderStyle = BorderStyle.FixedSingle;
            }
            if (c is CheckBox)
            {
                c.ForeColor = DtPalette.Fg;
            }
            row.Controls.Add(c, 1, 0);
            Add(row);
        }

        /// <summary>
        /// Fallback list used when DtPalette.Materials is empty. The preview picks its fill by
        /// position alone: 0 has no fill, 1 to 5 are hatch styles, 6 is a translucent solid, and
        /// anything above 6 gets a light dotted pattern.
        /// </summary>
        private static readonly string[] BuiltIn =
        {
            "Không hatch (không gán vật liệu)", "Gạch các loại", "Bê tông", "Bê tông cốt thép", "Đá",
            "Ký hiệu chung (không chỉ vật liệu)", "SOLID - Tô đặc",
        };

        /// <summary>
        /// Remembers the current position as text before clearing, then fills from
        /// DtPalette.Materials passed through KtVi.T, or from BuiltIn when that list is empty.
        /// </summary>
        internal void FillMaterials()
        {
            string idx = mat.SelectedIndex >= 0
                ? mat.SelectedIndex.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : null;
            List<string> list = DtPalette.Materials.Count > 0
                ? DtPalette.Materials.Select(KtVi.T).ToList()
                : BuiltIn.ToList();
            // Clearing the items fires SelectedIndexChanged. Without the flag, Save would store
            // material 0 (Math.Max of -1) over the saved choice.
            loading = true;
            mat.BeginUpdate();
            mat.Items.Clear();
            mat.Items.AddRange(list.Cast<object>().ToArray());
            mat.EndUpdate();
            loading = false;
            // On a refill the old position is restored, clamped to the new count; position 5 in a
            // 4-item list becomes 3. Only the first fill, with nothing selected, loads all prefs.
            if (idx != null)
            {
                loading = true;
                SetIndex(mat, idx);
                loading = false;
                // Needed because the flag suppressed Changed, which would otherwise have redrawn.
                Redraw();
                return;
            }
            LoadPrefs();
        }

        internal void LoadPrefs()
        {
            Dictionary<string, string> d = DtPalette.ReadPrefs("kt_wall");
            // Returns the stored value or the default; unlike Q below, an empty stored string is
            // kept as is.
            Func<string, string, string> P = (k, def) =>
            {
                string v;
                return d.TryGetValue(k, out v) ? v : def;
            };
            loading = true;
            try
            {
                SetText(width, P("width", "200"));
                // The side is stored as two flags; if both are "1", left wins, and if neither is
                // set the centred option (0) is used.
                side.SelectedIndex = P("left", "0") == "1" ? 1 : (P("right", "0") == "1" ? 2 : 0);
                SetIndex(mat, P("material", "1"));
                SetText(gap, P("gap", "0.7"));
                SetText(bold, P("bold", DtPalette.Thick));
                SetText(hangle, P("hangle", "45"));
                plaster.Checked = P("plaster", "0") == "1";
                SetText(pthick, P("plasterthick", "15"));
                SetIndex(pside, P("plastersides", "0"));
                Dictionary<string, string> q = DtPalette.ReadPrefs("vnm_wallqty");
                Func<string, string, string> Q = (k, def) =>
                {
                    string v;
                    // Treats an empty stored value like a missing key, so a blank height falls
                    // back to 3000.
                    return q.TryGetValue(k, out v) && v != "" ? v : def;
                };
                // The quantity option defaults to on when nothing has been stored yet.
                qon.Checked = Q("on", "1") == "1";
                SetText(height, Q("height", "3000"));
                SetText(floor, Q("floor", "T1"));
                // Follows the same rule as SetText: a focused or already equal qmat is left alone,
                // so nothing typed is overwritten.
                if (!qmat.Focused && qmat.Text != Q("material", "GACH"))
                {
                    qmat.Text = Q("material", "GACH");
                }
            }
            finally
            {
                // The flag is cleared even if reading prefs throws; after that, one Redraw
                // reflects all the loaded values.
                loading = false;
            }
            Redraw();
        }

        /// <summary>
        /// Skips a focused box so that a reload cannot overwrite typing in progress, and skips
        /// equal text to avoid a needless TextChanged.
        /// </summary>
        private static void SetText(TextBox t, string s)
        {
            if (t.Text != s && !t.Focused)
            {
                t.Text = s;
            }
        }

        /// <summary>
        /// Text that does not parse counts as 0, and the result is clamped to the list: "9" with 7
        /// items selects 6, and "-2" selects 0. An empty list is left untouched.
        /// </summary>
        private static void SetIndex(ComboBox c, string idx)
        {
            int i;
            if (!int.TryParse(idx, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out i))
            {
                i = 0;
            }
            if (c.Items.Count > 0)
            {
                c.SelectedIndex = Math.Max(0, Math.Min(c.Items.Count - 1, i));
            }
        }

        /// <summary>
        /// The material is stored as a list position, not a name, so its meaning depends on the
        /// order of the list that was loaded.
        /// </summary>
        private Dictionary<string, string> HatchValues()
        {
            return new Dictionary<string, string>
            {
                { "material", Math.Max(0, mat.SelectedIndex).ToString(System.Globalization.CultureInfo.InvariantCulture) },
                { "gap", gap.Text.Trim() },
                { "bold", bold.Text.Trim() },
                { "hangle", hangle.Text.Trim() },
            };
        }

        /// <summary>
        /// Extends the hatch keys with the wall keys; side 0 is saved as left "0" and right "0",
        /// the state that LoadPrefs maps back to centred.
        /// </summary>
        private Dictionary<string, string> WallValues()
        {
            Dictionary<string, string> d = HatchValues();
            d["width"] = width.Text.Trim();
            d["left"] = side.SelectedIndex == 1 ? "1" : "0";
            d["right"] = side.SelectedIndex == 2 ? "1" : "0";
            d["plaster"] = plaster.Checked ? "1" : "0";
            d["plasterthick"] = pthick.Text.Trim();
            d["plastersides"] = Math.Max(0, pside.SelectedIndex).ToString(
                System.Globalization.CultureInfo.InvariantCulture);
            return d;
        }
    }

    /// <summary>
    /// Stateless apart from the five values pushed in through Set; every repaint recomputes the
    /// whole drawing from them.
    /// </summary>
    internal class WallPreview : Control
    {
        private double w;
        private int side;
        private int mat;
        private int pside;
        private double t;

        public WallPreview()
        {
            // User paint with double buffering and a repaint on resize, so the scale is recomputed
            // whenever the size changes.
            SetStyle(
                ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer,
                true);
            Dock = DockStyle.Fill;
        }

        /// <summary>
        /// Only stores the values and invalidates; the drawing happens in OnPaint.
        /// </summary>
        public void Set(double width, int sideIdx, int matIdx, double plaster, int plasterSide)
        {
            w = width;
            side = sideIdx;
            mat = matIdx;
            t = plaster;
            pside = plasterSide;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = ClientRectangle;
            using (SolidBrush b = new SolidBrush(DtPalette.Dark
                ? Color.FromArgb(24, 28, 34) : Color.FromArgb(250, 250, 250)))
            {
                g.FillRectangle(b, r);
            }
            using (Pen bd = new Pen(DtPalette.Line))
            {
                g.DrawRectangle(bd, 0, 0, r.Width - 1, r.Height - 1);
            }
            // Below 60 px in either direction, only the background and border are drawn.
            if (r.Width < 60 || r.Height < 60)
            {
                return;
            }
            // The model is in mm: legs of 2400 and 1500 with a 700 margin on each side. s is the
            // pixel-per-mm scale that fits both within 8 px padding. For 300×150 px,
            // 284/3800≈0.075 and 134/2900≈0.046, so the height sets s≈0.046.
            double L1 = 2400, L2 = 1500, gp = 700;
            double s = Math.Min((r.Width - 16) / (L1 + 2.0 * gp), (r.Height - 16) / (L2 + 2.0 * gp));
            // The origin centres the padded model; y is flipped in P because screen y grows
            // downward.
            double ox = 8 + gp * s + (r.Width - 16 - (L1 + 2.0 * gp) * s) / 2.0;
            double oy = r.Height - 8 - gp * s - (r.Height - 16 - (L2 + 2.0 * gp) * s) / 2.0;
            Func<double, double, PointF> P = (x, y) => new PointF(
                (float)(ox + x * s), (float)(oy - y * s));
            // Offsets the axis by d: the first leg at y=d up to x=L1−d, then the second leg at
            // x=L1−d up to L2. A positive d moves into the corner, which is the left of the
            // drawing direction.
            Func<double, PointF[]> wall = d => new[]
            {
                P(0, d), P(L1 - d, d), P(L1 - d, L2),
            };
            // The width is capped at gp−50 = 650 so the band stays inside the margin; a 1000 mm
            // wall is drawn as 650.
            double width = Math.Max(0.0, Math.Min(w, gp - 50));
            // Side 1 puts the band from 0 to w (left of the axis), side 2 from −w to 0 (right),
            // and any other value centres it; for 200 mm centred that is −100 to 100.
            double inner = side == 1 ? 0 : (side == 2 ? -width : -width / 2);
            double outer = inner + width;
            if (width > 0)
            {
                PointF[] L = wall(outer);
                PointF[] R = wall(inner);
                // The outer edge is taken forward and the inner edge reversed, giving one closed
                // outline of the band for FillPolygon.
                PointF[] pts = { L[0], L[1], L[2], R[2], R[1], R[0] };
                Color line = DtPalette.Dark ? Color.FromArgb(200, 205, 215) : Color.FromArgb(60, 60, 60);
                Color paper = DtPalette.Dark ? Color.FromArgb(24, 28, 34) : Color.FromArgb(250, 250, 250);
                Brush fill = null;
                switch (mat)
                {
                    case 1:
                        fill = new HatchBrush(HatchStyle.WideUpwardDiagonal, line, paper);
                        break;
                    case 2:
                        fill = new HatchBrush(HatchStyle.DottedGrid, line, paper);
                        break;
                    case 3:
                        fill = new HatchBrush(HatchStyle.DiagonalCross, line, paper);
                        break;
                    case 4:
                        fill = new HatchBrush(HatchStyle.Weave, line, paper);
                        break;
                    case 5:
                        fill = new HatchBrush(HatchStyle.BackwardDiagonal, line, paper);
                        break;
                    case 6:
                        fill = new SolidBrush(Color.FromArgb(150, line));
                        break;
                    case 0:
                        break;
                    default:
                        fill = new HatchBrush(HatchStyle.Percent20, line, paper);
                        break;
                }
                if (fill != null)
                {
                    using (fill)
                    {
                        g.FillPolygon(fill, pts);
                    }
                }
                // Outlines both long edges and joins them at the two ends, so the band looks
                // closed whatever the fill.
                using (Pen ink = new Pen(DtPalette.Dark ? Color.White : Color.Black, 1.4f))
                {
                    g.DrawLines(ink, L);
                    g.DrawLines(ink, R);
                    g.DrawLine(ink, L[0], R[0]);
                    g.DrawLine(ink, L[2], R[2]);
                }
                if (t > 0)
                {
                    // Keeps the offset at no less than 3 px (3/s mm) so thin plaster stays
                    // visible; at s≈0.046, 15 mm is drawn at about 65 mm.
                    double offset = Math.Max(t, 3.0 / s);
                    using (Pen dash = new Pen(Color.FromArgb(120, 190, 255), 1f)
                    {
                        DashStyle = DashStyle.Dash
                    })
                    {
                        // pside 0 draws both sides, 1 only outside the outer (left) edge, and 2
                        // only outside the inner (right) edge.
                        if (pside == 0 || pside == 1)
                        {
                            g.DrawLines(dash, wall(outer + offset));
                        }
                        if (pside == 0 || pside == 2)
                        {
                            g.DrawLines(dash, wall(inner - offset));
                        }
                    }
                }
            }
            // Drawn after the wall, so the axis stays visible on top of the fill.
            using (Pen axis = new Pen(Color.FromArgb(230, 60, 60), 1.6f))
            {
                g.DrawLines(axis, new[] { P(0, 0), P(L1, 0), P(L1, L2) });
            }
            // Places arrowheads at 45% of the first leg pointing along +x and at 55% of the second
            // leg pointing up, showing the drawing direction.
            PointF ad = P(L1 * 0.45, 0);
            using (SolidBrush red = new SolidBrush(Color.FromArgb(230, 60, 60)))
            {
                g.FillPolygon(red, new[]
                {
                    new PointF(ad.X + 7, ad.Y), new PointF(ad.X - 3, ad.Y - 4), new PointF(ad.X - 3, ad.Y + 4),
                });
                PointF ab = P(L1, L2 * 0.55);
                g.FillPolygon(red, new[]
                {
                    new PointF(ab.X, ab.Y - 7), new PointF(ab.X - 4, ab.Y + 3), new PointF(ab.X + 4, ab.Y + 3),
                });
            }
        }
    }
}
