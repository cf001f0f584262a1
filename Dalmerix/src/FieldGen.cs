using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace TorvoLia
{
    /// <summary>Dựng ô nhập thông số theo khai báo nhóm / trường (Defs.Sch, Defs.PSch…): mỗi nhóm một
    /// tiêu đề, mỗi trường một dòng nhãn + ô nhập theo loại (num, int, m, dia, sel, bool, txt, spans, dir).</summary>
    public static class FieldGen
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>
        /// The panel is cleared and refilled. Number fields read get and write set, text fields gs
        /// and ss; every control made is also stored in ctl under its key when ctl is given.
        /// </summary>
        public static void Build(TableLayoutPanel tbl, Grp[] groups, Func<string, double> get, Action<string, double> set,
            Func<string, string> gs, Action<string, string> ss, Dictionary<string, Control> ctl = null)
        {
            tbl.SuspendLayout();
            // Controls are disposed with the old item, so no handler of a previous item fires later.
            var old = tbl.Controls.Cast<Control>().ToList();
            tbl.Controls.Clear();
            foreach (var c in old) c.Dispose();
            tbl.RowStyles.Clear();
            tbl.RowCount = 0;
            if (ctl != null) ctl.Clear();
            Action<Control> full = c => { tbl.Controls.Add(c); tbl.SetColumnSpan(c, 2); };
            foreach (var g in groups ?? new Grp[0])
            {
                full(new Label
                {
                    Text = g.Name.ToUpper(CultureInfo.CurrentCulture), AutoSize = true,
                    Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), ForeColor = Color.FromArgb(143, 93, 15),
                    Margin = new Padding(0, Dpi.Px(10), 0, Dpi.Px(3))
                });
                foreach (var f in g.F)
                {
                    Control c = Make(f, get, set, gs, ss);
                    string lab = f.L + (string.IsNullOrEmpty(f.U) ? "" : " (" + f.U + ")");
                    if (c is TextBox || c is SpanTable || c is FlowLayoutPanel)
                    {
                        // Text fields carry long labels with examples, so label and box each take a
                        // full row.
                        full(new Label { Text = lab, AutoSize = true, MaximumSize = new Size(Dpi.Px(330), 0), Margin = new Padding(0, Dpi.Px(5), 0, 0) });
                        c.Dock = DockStyle.Fill; c.Margin = new Padding(0, 2, 0, Dpi.Px(4));
                        full(c);
                    }
                    else
                    {
                        tbl.Controls.Add(new Label { Text = lab, AutoSize = true, MaximumSize = new Size(Dpi.Px(230), 0), Anchor = AnchorStyles.Left, Margin = new Padding(0, Dpi.Px(5), 6, Dpi.Px(3)) });
                        c.Margin = new Padding(0, 2, 0, 2);
                        tbl.Controls.Add(c);
                    }
                    if (ctl != null) ctl[f.K] = c;
                }
            }
            tbl.ResumeLayout(true);
        }

        static double Num(Func<string, double> get, string k) { try { return get(k); } catch { return 0; } }
        static string Str(Func<string, string> gs, string k) { try { return gs(k) ?? ""; } catch { return ""; } }

        static Control Make(Fld f, Func<string, double> get, Action<string, double> set, Func<string, string> gs, Action<string, string> ss)
        {
            string k = f.K;
            switch (f.T)
            {
                case "txt":
                    {
                        var t = new TextBox { Text = Str(gs, k) };
                        t.TextChanged += (s, e) => ss(k, t.Text);
                        return t;
                    }
                case "dir":
                    {
                        var p = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
                        var t = new TextBox { Text = Str(gs, k), Width = Dpi.Px(280) };
                        t.TextChanged += (s, e) => ss(k, t.Text);
                        var b = new Button { Text = "…", Width = Dpi.Px(32), Height = t.Height };
                        b.Click += (s, e) =>
                        {
                            using (var d = new FolderBrowserDialog { SelectedPath = t.Text })
                                if (d.ShowDialog(b.FindForm()) == DialogResult.OK) t.Text = d.SelectedPath;
                        };
                        p.Controls.Add(t); p.Controls.Add(b);
                        return p;
                    }
                case "spans":
                    {
                        // Beam spans come with their own heights (hsp); an empty height cell keeps h.
                        var hs = Str(gs, "hsp").Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(v => { double x; return double.TryParse(v, NumberStyles.Float, IC, out x) ? x : 0; }).ToList();
                        var t = new SpanTable(Views.ParseSp(Str(gs, k)).ToList(), true, hs, "Cao h riêng (mm)");
                        t.Changed += () => { ss("hsp", t.Value2); ss(k, t.Value); };
                        return t;
                    }
                case "bool":
                    {
                        var c = new CheckBox { Checked = Num(get, k) > 0, AutoSize = true };
                        c.CheckedChanged += (s, e) => set(k, c.Checked ? 1 : 0);
                        return c;
                    }
                case "sel":
                case "dia":
                    {
                        double v = Num(get, k);
                        var vals = new List<double>();
                        var labs = new List<string>();
                        if (f.T == "sel" && f.OV != null)
                            for (int i = 0; i < f.OV.Length; i++) { vals.Add(f.OV[i]); labs.Add(f.OL != null && i < f.OL.Length ? f.OL[i] : f.OV[i].ToString(IC)); }
                        else
                        {
                            // 0 is offered where the label gives it a meaning, e.g. "(0 = không)".
                            if (f.L.Contains("0 =") || f.L.Contains("0 là")) { vals.Add(0); labs.Add("0 (không)"); }
                            foreach (var d in Defs.Dias) { vals.Add(d); labs.Add("Ø" + d.ToString(IC)); }
                        }
                        // A stored value missing from the list is shown as it is rather than changed.
                        if (!vals.Any(x => Math.Abs(x - v) < 1e-9)) { vals.Insert(0, v); labs.Insert(0, f.T == "dia" && v > 0 ? "Ø" + v.ToString(IC) : v.ToString(IC)); }
                        var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.Px(f.T == "sel" ? 220 : 90) };
                        cb.Items.AddRange(labs.Cast<object>().ToArray());
                        cb.SelectedIndex = vals.FindIndex(x => Math.Abs(x - v) < 1e-9);
                        cb.SelectedIndexChanged += (s, e) => { if (cb.SelectedIndex >= 0) set(k, vals[cb.SelectedIndex]); };
                        return cb;
                    }
                default:   // num, int, m
                    {
                        double v = Num(get, k);
                        bool m = f.T == "m";
                        bool signed = m || PvParam.SignedKey(k, f.L);
                        int dec = m ? 3 : f.T == "int" ? 0 : (Math.Abs(v - Math.Round(v)) > 1e-9 ? 2 : 0);
                        var n = new NumericUpDown
                        {
                            DecimalPlaces = dec, Minimum = signed ? -1000000 : 0, Maximum = 1000000,
                            Increment = m ? 0.05M : f.T == "int" ? 1 : 10, Width = Dpi.Px(90), TextAlign = HorizontalAlignment.Right
                        };
                        // NumericUpDown throws outside its range, so the shown value is clamped; the
                        // stored value is only written when the user changes the box.
                        n.Value = Math.Max(n.Minimum, Math.Min(n.Maximum, (decimal)Math.Round(v, dec)));
                        n.ValueChanged += (s, e) => set(k, (double)n.Value);
                        return n;
                    }
            }
        }
    }
}
