/*
 * Draws a foundation plan on an axis grid: the spacing strings become cumulative axis positions,
 * and strip footings, point footings and grade beams are inserted as blocks relative to crossing
 * 1-A. QuickPlanForm collects the inputs into its Opt field, which is the QuickPlanOpt that
 * QuickPlan.Run consumes. Run has to draw in a fixed order. Strips come first because they fill
 * the axis lists that point footings consult. Point footings fill the crossing grid that grade
 * beams need. After the transaction commits, Run stores the grid strings and origin in the
 * project, saves it, and rebuilds the strip outlines.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace TorvoLia {
  /// Vẽ nhanh mặt bằng móng theo LƯỚI TRỤC: móng băng, móng đơn/đài cọc và giằng.
  public class QuickPlanOpt {
    /// <summary>
    /// Matched by Pick against each axis name; ranges run inclusive in either direction.
    /// </summary>
    public string Axes = "";     // axis filter, e.g. "1-3,A-C"; blank = ALL
    /// <summary>
    /// Space strings parsed by Views.ParseSp: Xs gives the spans between number axes along X, Ys
    /// the spans between letter axes along Y.
    /// </summary>
    public string Xs, Ys;
    public bool StripV, StripH, Grid = true, BeamH, BeamV, Continuous = true,
      SkipOnStrip = true;          // skip points/grade beams on a crossing already covered by a strip
    /// <summary>
    /// A null Strip, Point or Beam means that element type is not drawn.
    /// </summary>
    public Mong Strip, Point, Beam;
  }

  public static class QuickPlan {
    /// Axis letters: A..Z, AA..; number axes: 1, 2, 3…
    static bool Pick(string filter, string name, int idx, bool numeric)
    {
      // An empty or blank filter accepts every axis.
      if (string.IsNullOrWhiteSpace(filter)) return true;
      foreach (var raw in filter.ToUpperInvariant().Split(new[] {',', ';', ' '},
               StringSplitOptions.RemoveEmptyEntries)) {
        // A token without a dash is an exact name match, compared in upper case; a token with a
        // dash is tried as a range.
        var p = raw.Split('-');
        if (p.Length == 1) { if (p[0] == name.ToUpperInvariant()) return true; continue; }
        // Numeric range, e.g. "3-1" accepts 1, 2 and 3, because Min and Max make the order
        // irrelevant.
        if (numeric && int.TryParse(p[0], out int a) && int.TryParse(p[1], out int b)
            && int.TryParse(name, out int v) && v >= Math.Min(a, b) && v <= Math.Max(a, b)) return true;
        // Letter ranges are skipped when the token starts with a digit, so a numeric range never
        // matches a letter axis.
        if (!numeric && p[0].Length > 0 && p[1].Length > 0 && !char.IsDigit(p[0][0])) {
          int ia = ColIdx(p[0]), ib = ColIdx(p[1]), iv = ColIdx(name.ToUpperInvariant());
          if (iv >= Math.Min(ia, ib) && iv <= Math.Max(ia, ib)) return true;
        }
      }
      return false;
    }
    /// <summary>
    /// Bijective base-26 index starting at 0: "A" gives 0 and "C" gives 2; "AA" gives 1*26+1-1 =
    /// 26.
    /// </summary>
    static int ColIdx(string s) { int v = 0; foreach (char c in s) v = v * 26 + (c - 'A' + 1); return v - 1; }

    public static string Run(Database db, Project prj, QuickPlanOpt o, Point3d at)
    {
      var dx = Views.ParseSp(o.Xs);          // spans between number axes → X
      var dy = Views.ParseSp(o.Ys);          // letter spans → Y
      // Cumulative positions starting at 0, e.g. spans 3600 4200 give axes at 0, 3600 and 7800.
      var sx = new List<double> { 0 };
      foreach (var d in dx) sx.Add(sx[sx.Count - 1] + d);
      var ly = new List<double> { 0 };
      foreach (var f in dy) ly.Add(ly[ly.Count - 1] + f);
      if (o.Grid) Cmds.DrawGrid(db, prj, dx, dy, at);

      Acad.LoadLinetypes(db);

      int nStrip = 0, nPoint = 0, nBeam = 0;
      // usedY holds the number-axis indices that carry a strip, which runs in Y; usedX holds the
      // letter-axis indices, whose strips run in X.
      var usedY = new List<int>();
      var usedX = new List<int>();
      using (var tr = db.TransactionManager.StartTransaction()) {
      // Inserts one footing piece of length L, centred at (cx, cy) relative to the pick point and
      // rotated by rot. It returns false without drawing when L is under 100.
      Func<Mong, double, double, double, double, bool> getter = delegate(Mong it, double cx, double cy, double L, double rot)
      {
        if (L < 100) return false;            // skip pieces that are too short
        var blk = Acad.DefineBlock(tr, db, Acad.StripBlockName(it, L), Views.Footprint(it, L));
        Acad.Insert(tr, db, blk, new Point3d(at.X + cx, at.Y + cy, 0), rot);
        return true;
      };
      if (o.Strip != null) {
        double ext = o.Strip.P["ext"];        // extension beyond the end axes
        // When strips run both ways, the end extension is at least half the strip width B. The
        // strip ends at the outer axes then reach the outer face of the crossing strip.
        if (o.StripV && o.StripH) ext = Math.Max(ext, o.Strip.P["B"] / 2);
        if (o.StripV)                          // strip along each axis NUMBER (phương đứng)
          for (int i = 0; i < sx.Count; i++) if (Pick(o.Axes, Views.AxisNum(i), i, true)) usedY.Add(i);
        if (o.StripH)                          // and each letter axis
          for (int j = 0; j < ly.Count; j++) if (Pick(o.Axes, Views.AxisChu(j), j, false)) usedX.Add(j);
        foreach (int i in usedY) {
          if (o.Continuous) {                  // one strip across the whole axis
            // Whole-axis strip: ly 0..6000 with ext 500 is centred at y 3000 with length 7000,
            // rotated 90° to run vertically.
            if (getter(o.Strip, sx[i], (ly[0] + ly[ly.Count - 1]) / 2, ly[ly.Count - 1] - ly[0] + 2 * ext, Math.PI / 2)) nStrip++;
          } else
            for (int j = 0; j + 1 < ly.Count; j++) {
              // Per span, only the first span is extended before its start axis and only the last
              // span past its end axis.
              double s0 = ly[j] - (j == 0 ? ext : 0), s1 = ly[j + 1] + (j + 2 == ly.Count ? ext : 0);
              if (getter(o.Strip, sx[i], (s0 + s1) / 2, s1 - s0, Math.PI / 2)) nStrip++;
            }
        }
        foreach (int j in usedX) {
          if (o.Continuous) {
            if (getter(o.Strip, (sx[0] + sx[sx.Count - 1]) / 2, ly[j], sx[sx.Count - 1] - sx[0] + 2 * ext, 0)) nStrip++;
          } else
            for (int i = 0; i + 1 < sx.Count; i++) {
              double s0 = sx[i] - (i == 0 ? ext : 0), s1 = sx[i + 1] + (i + 2 == sx.Count ? ext : 0);
              if (getter(o.Strip, (s0 + s1) / 2, ly[j], s1 - s0, 0)) nStrip++;
            }
        }
      }
      // ---- móng đơn / đài cọc tại giao trục --------------------------------
      bool[,] withPt = new bool[sx.Count, ly.Count];
      if (o.Point != null) {
        var pid = Acad.DefineBlock(tr, db, Acad.BlockName(o.Point), Views.Footprint(o.Point, 0));
        for (int i = 0; i < sx.Count; i++)
          for (int j = 0; j < ly.Count; j++) {
            // Crossings on any stripped axis are left empty, whichever direction the strip runs.
            if (o.SkipOnStrip && (usedY.Contains(i) || usedX.Contains(j))) continue;
            Acad.Insert(tr, db, pid, new Point3d(at.X + sx[i], at.Y + ly[j], 0), 0);
            // Records which crossings got a point footing so grade beams connect only footed
            // neighbours.
            withPt[i, j] = true; nPoint++;
          }
      }
      // ---- giằng móng nối giữa các móng ------------------------------------
      if (o.Beam != null) {
        // The beam is shortened by "tru" at each end. With axes 3600 apart and tru 300, the piece
        // is 3000 long, centred midway.
        double bt = o.Beam.P["tru"];
        if (o.BeamH)
          for (int j = 0; j < ly.Count; j++)
            for (int i = 0; i + 1 < sx.Count; i++)
              if (withPt[i, j] && withPt[i + 1, j] &&
                  getter(o.Beam, (sx[i] + sx[i + 1]) / 2, ly[j], sx[i + 1] - sx[i] - 2 * bt, 0)) nBeam++;
        if (o.BeamV)
          for (int i = 0; i < sx.Count; i++)
            for (int j = 0; j + 1 < ly.Count; j++)
              if (withPt[i, j] && withPt[i, j + 1] &&
                  getter(o.Beam, sx[i], (ly[j] + ly[j + 1]) / 2, ly[j + 1] - ly[j] - 2 * bt, Math.PI / 2)) nBeam++;
      }
        // Every block definition and insertion goes through this single transaction and is
        // committed together.
        tr.Commit();
      }
      prj.GridX = o.Xs; prj.GridY = o.Ys;
      // Saves the grid spacing and the position of crossing 1-A with the project.
      prj.OriginX = at.X; prj.OriginY = at.Y; prj.HasOrigin = true;   // remember where the plan sits
      Storage.Save(db, prj);
      // The outline is derived from the strip placements in the drawing, so it runs only after the
      // commit and only when strips were placed.
      if (nStrip > 0) StripOutline.Rebuild(db, prj);   // refresh the strip's outer/inner boundary marks
      return string.Format("Đã vẽ: lưới {0}×{1} trục, {2} đoạn móng băng, {3} móng tại giao trục, {4} đoạn giằng.",
                           sx.Count, ly.Count, nStrip, nPoint, nBeam);
    }
  }

  /// Hộp thoại vẽ nhanh mặt bằng móng.
  public class QuickPlanForm : Form {
    /// <summary>
    /// Every title assigned to the form is passed through Brand.Title.
    /// </summary>
    public override string Text { get { return base.Text; } set { base.Text = Brand.Title(value); } }
    public QuickPlanOpt Opt = new QuickPlanOpt();
    TextBox tX, tY, tAxes;
    CheckBox cGrid, cV, cH, cSkip, cBH, cBV;
    RadioButton rCont, rSpan;
    ComboBox cbS, cbP, cbB;
    readonly Project prj;
    public QuickPlanForm(Project prj)
    {
      this.prj = prj;
      AutoScaleMode = AutoScaleMode.None; Text = "Vẽ nhanh mặt bằng móng";
      Font = new Font("Segoe UI", 9f);
      StartPosition = FormStartPosition.CenterScreen; ShowInTaskbar = false;
      MinimizeBox = false; MaximizeBox = false; FormBorderStyle = FormBorderStyle.FixedDialog;
      ClientSize = new Size(Dpi.Px(560), Dpi.Px(560));
      var tbl = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2,
        Padding = new Padding(Dpi.Px(12)), AutoScroll = true };
      tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi.Px(200)));
      tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
      // Adds an upper-case section heading that spans both table columns.
      Action<string> sect = s => { var l = new Label { Text = s.ToUpper(CultureInfo.CurrentCulture), AutoSize = true,
        Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), ForeColor = Color.FromArgb(143, 93, 15),
        Margin = new Padding(0, Dpi.Px(10), 0, Dpi.Px(2)) }; tbl.Controls.Add(l); tbl.SetColumnSpan(l, 2); };
      // Adds a caption in the first column and the control in the second.
      Action<string, Control> row = (s, c) =>
      { tbl.Controls.Add(new Label { Text = s, AutoSize = true, Anchor = AnchorStyles.Left,
          Margin = new Padding(0, Dpi.Px(5), 4, 0) });
        c.Margin = new Padding(0, 2, 0, 2); tbl.Controls.Add(c); };
      Func<string, bool, CheckBox> chk = (s, v) => new CheckBox { Text = s, Checked = v, AutoSize = true };
      // Index 0 is the "not drawn" entry. Later entries are the project items whose Type is one of
      // the '|'-separated types, in prj.Items order. The first real item is preselected when one
      // exists.
      Func<string, ComboBox> combo = delegate(string type) {
        var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.Px(220) };
        c.Items.Add("(không vẽ)");
        foreach (var it in prj.Items.Where(i => type.Split('|').Contains(i.Type)))
          c.Items.Add(it.Name + "  –  " + Defs.Label[it.Type]);
        c.SelectedIndex = c.Items.Count > 1 ? 1 : 0;
        return c;
      };

      sect("Lưới trục");
      tX = new TextBox { Text = prj.GridX, Width = Dpi.Px(300) };
      row("Khoảng cách trục 1, 2, 3… (mm)", tX);
      tY = new TextBox { Text = prj.GridY, Width = Dpi.Px(300) };
      row("Khoảng cách trục A, B, C… (mm)", tY);
      cGrid = chk("Vẽ lưới trục, bong bóng, kích thước", true); row("", cGrid);

      sect("Móng băng");
      cbS = combo("bang"); row("Loại móng băng", cbS);
      cV = chk("Theo các trục số 1, 2, 3… (phương đứng)", true); row("", cV);
      cH = chk("Theo các trục chữ A, B, C… (phương ngang)", true); row("", cH);
      tAxes = new TextBox { Width = Dpi.Px(300) };
      row("Chỉ các trục (vd 1,3,A-C)", tAxes);
      var pl = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
      rCont = new RadioButton { Text = "Liên tục suốt trục", Checked = true, AutoSize = true };
      rSpan = new RadioButton { Text = "Từng nhịp", AutoSize = true };
      pl.Controls.Add(rCont); pl.Controls.Add(rSpan);
      row("Cách chia đoạn", pl);

      sect("Móng đơn / đài cọc tại giao trục");
      cbP = combo("don|coc");
      // Defaults only; the UiMem.Load calls further down run afterwards, so any stored state they
      // restore replaces these.
      if (cbS.SelectedIndex > 0) cbP.SelectedIndex = 0;     // có băng thì mặc định không vẽ đơn
      row("Loại móng", cbP);
      cSkip = chk("Bỏ qua giao trục đã có móng băng", true);
      row("", cSkip);

      sect("Giằng móng (nối các móng tại giao trục)");
      cbB = combo("giang");
      // With no point footing selected, grade beams default to off as well, since beams only join
      // point footings.
      if (cbP.SelectedIndex == 0) cbB.SelectedIndex = 0;     // không có móng thì mặc định không vẽ giằng
      row("Loại giằng", cbB);
      cBH = chk("Phương ngang", true); row("", cBH);
      cBV = chk("Phương đứng", true); row("", cBV);

      UiMem.Load("mbGrid", cGrid); UiMem.Load("mbStrip", cbS);
      UiMem.Load("mbV", cV); UiMem.Load("mbH", cH);
      UiMem.Load("mbAxes", tAxes); UiMem.Load("mbCont", rCont); UiMem.Load("mbSpan", rSpan);
      UiMem.Load("mbPoint", cbP); UiMem.Load("mbSkip", cSkip);
      UiMem.Load("mbBeam", cbB); UiMem.Load("mbBH", cBH); UiMem.Load("mbBV", cBV);

      var foot = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = Dpi.Px(50),
        FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(Dpi.Px(8)) };
      var cancel = new Button { Text = "Hủy", Width = Dpi.Px(90), Height = Dpi.Px(30),
        DialogResult = DialogResult.Cancel };
      var okb = new Button { Text = "Chọn điểm giao trục 1-A và vẽ", Width = Dpi.Px(230),
        Height = Dpi.Px(30) }; okb.Click += (s, e) => Ok();
      foot.Controls.Add(cancel); foot.Controls.Add(okb);
      Controls.Add(tbl); Controls.Add(foot);
      AcceptButton = okb; CancelButton = cancel;
    }
    Mong Sel(ComboBox cb, string type)
    {
      // Index 0 or no selection means nothing is drawn.
      if (cb.SelectedIndex <= 0) return null;
      // Rebuilds the same filtered list in the same order the combo was filled, so combo index k
      // maps to list[k - 1].
      var list = prj.Items.Where(i => type.Split('|').Contains(i.Type)).ToList();
      return list[cb.SelectedIndex - 1];
    }
    void Ok()
    {
      // Both directions need at least one parsable span before the options are built.
      if (Views.ParseSp(tX.Text).Length == 0 || Views.ParseSp(tY.Text).Length == 0)
      { MessageBox.Show(this, "Nhập khoảng cách trục cho cả hai phương (vd 3600 4200 hoặc 3x3600).", Text); return; }
      Opt = new QuickPlanOpt { Xs = tX.Text.Trim(), Ys = tY.Text.Trim(), Grid = cGrid.Checked,
        Strip = Sel(cbS, "bang"), StripV = cV.Checked, StripH = cH.Checked,
        Axes = tAxes.Text.Trim(), Continuous = rCont.Checked,
        Point = Sel(cbP, "don|coc"), SkipOnStrip = cSkip.Checked,
        Beam = Sel(cbB, "giang"), BeamH = cBH.Checked, BeamV = cBV.Checked };
      // UI state is stored only on a confirmed OK, not on Cancel.
      UiMem.Save("mbGrid", cGrid); UiMem.Save("mbStrip", cbS);
      UiMem.Save("mbV", cV); UiMem.Save("mbH", cH);
      UiMem.Save("mbAxes", tAxes); UiMem.Save("mbCont", rCont); UiMem.Save("mbSpan", rSpan);
      UiMem.Save("mbPoint", cbP); UiMem.Save("mbSkip", cSkip);
      UiMem.Save("mbBeam", cbB); UiMem.Save("mbBH", cBH); UiMem.Save("mbBV", cBV);
      DialogResult = DialogResult.OK; Close();
    }
  }
}
