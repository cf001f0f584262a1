/*
 * Renders a drawing's entity list into a zoomable, pannable WinForms control and turns readable
 * dimension texts and keyed texts into clickable editing targets. OnPaint fits the drawing bounds
 * plus a margin to the control and maps every entity through a world-to-screen delegate. While
 * both Params and Apply are set, it also collects label boxes, and FindHots pairs them with
 * parameters in the parallel hotR/hotP lists that the mouse handlers read. The wheel zooms about
 * the cursor, a drag past 4 px pans, and a still left click on a box opens PvBoxWin through Edit.
 * Static helpers read and write millimetre values in a two-column TableLayoutPanel, and the Test
 * members paint to an offscreen bitmap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
namespace TorvoLia
{
public class Preview : Control
{
 /// <summary>
 /// Drawing to show; when null, OnPaint only clears the background and drops every hotspot.
 /// </summary>
 public Dwg D;
 /// <summary>
 /// User zoom multiplies the fit-to-window scale, so 1 means the whole drawing fits; pan is a
 /// screen-pixel offset of the drawing centre from the control centre.
 /// </summary>
 private float zoom = 1f;
 private PointF pan, panStart;
 /// <summary>
 /// Mouse-down position while a button is held; null otherwise, which lets OnMouseMove switch
 /// between panning and hover tracking.
 /// </summary>
 private Point? drag;
 private static readonly Color Amber = Color.FromArgb(227, 164, 67);
 /// <summary>
 /// hotR and hotP are filled together, so index i in one always matches index i in the other.
 /// </summary>
 private readonly List<RectangleF> hotR = new List<RectangleF>();
 private readonly List<List<PvParam>> hotP = new List<List<PvParam>>();
 /// <summary>
 /// Index of the hovered or last clicked box in hotR/hotP, or -1 for none.
 /// </summary>
 private int hot = -1;
 public Func<List<PvParam>> Params;
 public Func<PvParam, double, string> Apply;
 public static Action<bool> KeepFocus;
 public Preview()
 {
  SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
  BackColor = Color.FromArgb(33, 40, 48);
 }
 public void ResetView() { zoom = 1f; pan = PointF.Empty; }
 /// <summary>
 /// Pen colour per layer name; OnPaint falls back to white for any layer not listed.
 /// </summary>
 private static readonly Dictionary<string, Color> Col = new Dictionary<string, Color>()
 {
  { "BT", Color.FromArgb(235, 238, 240) },
  { "LOT", Color.FromArgb(140, 150, 160) }, { "THEP", Color.FromArgb(255, 85, 85) },
  { "THEPMB", Color.FromArgb(210, 80, 80) }, { "KT", Color.FromArgb(70, 215, 130) },
  { "TEXT", Color.FromArgb(255, 215, 70) }, { "TRUC", Color.FromArgb(225, 120, 240) },
  { "TRUCKH", Color.FromArgb(235, 238, 240) }, { "HATCH", Color.FromArgb(80, 90, 100) },
  { "DAT", Color.FromArgb(180, 155, 115) }, { "COC", Color.FromArgb(110, 165, 255) },
  { "CAT", Color.White }, { "BANG", Color.FromArgb(220, 224, 228) },
 };

 // Draws a hatch clipped to its boundary: SOLID as a fill, AR-CONC as speckles,
 // any other pattern as diagonal lines.
 private static void PvHatch(Graphics g, E e, Func<double, double, PointF> P, double k, Color c)
 {
  // A boundary with fewer than three points cannot enclose an area, so nothing is drawn.
  if (e.Pts == null || e.Pts.Count < 3) return;
  var pts = e.Pts.Select(q => P(q[0], q[1])).ToArray();
  using (var p = new GraphicsPath())
  {
   p.AddPolygon(pts);
   RectangleF r = p.GetBounds();
   // Skips hatches that cover less than about 2 px in either direction at the current scale.
   if (r.Width < 2 || r.Height < 2) return;
   // The clip is saved and restored in finally, so the early returns of the SOLID and AR-CONC
   // branches also leave later entities unclipped.
   GraphicsState st = g.Save();
   g.SetClip(p, CombineMode.Intersect);
   try
   {
    string pat = (e.Pat ?? "").ToUpperInvariant();
    if (pat == "SOLID")
    {
     using (var br = new SolidBrush(Color.FromArgb(90, c))) g.FillPath(br, p);
     return;
    }
    if (pat == "AR-CONC")
    {
     // Speckle spacing follows the hatch scale and zoom but stays at least 6 px; the loop count
     // caps at 4000 cells so a large zoom cannot stall painting.
     double step = Math.Max(6, 70 * e.Sc * k);
     int limit = 0;
     using (var br = new SolidBrush(Color.FromArgb(175, 185, 195)))
     {
      for (double y = Math.Floor(r.Top / step) * step; y < r.Bottom && limit < 4000; y += step)
       for (double x = Math.Floor(r.Left / step) * step; x < r.Right && limit < 4000; x += step, limit++)
       {
        int ix = (int)Math.Round(x / step), iy = (int)Math.Round(y / step);
        // Mixes the cell's grid indices into pseudo-random bits, so the same cell always gets the
        // same jitter, size and shape on every redraw.
        uint h = (uint)(ix * 73856093 ^ iy * 19349663);
        h ^= h >> 13; h *= 1540483477u; h ^= h >> 15;
        float rx = (float)(x + (h & 255) / 255.0 * step);
        float ry = (float)(y + ((h >> 8) & 255) / 255.0 * step);
        float rs = (float)Math.Max(0.9, Math.Min(2.4, step * 0.1));
        // Bits 16 and 17 are both zero in about one cell of four, which draws a small triangle;
        // the other cells draw a dot.
        if (((h >> 16) & 3) == 0)
         g.FillPolygon(br,
          new[] { new PointF(rx, ry - 1.6f * rs), new PointF(rx + 1.4f * rs, ry + rs), new PointF(rx - 1.4f * rs, ry + rs) });
        else
         g.FillEllipse(br, rx - rs * 0.6f, ry - rs * 0.6f, 1.2f * rs, 1.2f * rs);
       }
     }
     return;
    }
    // Line spacing scales with the hatch scale and zoom, with a 3 px floor so dense hatches do not
    // become a solid blur.
    double gap = 3.175 * e.Sc * k;
    if (gap < 3) gap = 3;
    double ang0 = (45 + e.Ang) * Math.PI / 180;
    // Sine is negated because screen y grows downward, so the 45 degree base angle plus the entity
    // angle appears counterclockwise on screen.
    double cos = Math.Cos(ang0), sin = -Math.Sin(ang0);
    double nx = -sin, ny = cos;
    double pmin = double.MaxValue, pmax = double.MinValue;
    foreach (PointF q in new[] {
      new PointF(r.Left, r.Top), new PointF(r.Right, r.Top),
      new PointF(r.Left, r.Bottom), new PointF(r.Right, r.Bottom) })
    {
     // Projects each bounding-box corner onto the line normal; pmin..pmax is the range of offsets
     // that line positions must cover.
     double d = q.X * nx + q.Y * ny;
     pmin = Math.Min(pmin, d); pmax = Math.Max(pmax, d);
    }
    // Width plus height is longer than the box diagonal, so each line drawn diag either way from
    // its anchor crosses the whole clip.
    double diag = r.Width + r.Height;
    double cx = r.Left + r.Width / 2, cy = r.Top + r.Height / 2;
    double c0 = cx * nx + cy * ny;
    using (var pen = new Pen(Color.FromArgb(125, 135, 148), 1))
    {
     // Offsets start on a multiple of gap so the lines stay put while the box grows; more than 900
     // lines are not drawn.
     for (double d = Math.Floor(pmin / gap) * gap; d <= pmax && d - pmin < 900 * gap; d += gap)
     {
      double ox = cx + (d - c0) * nx, oy = cy + (d - c0) * ny;
      g.DrawLine(pen, (float)(ox - cos * diag), (float)(oy - sin * diag),
       (float)(ox + cos * diag), (float)(oy + sin * diag));
     }
    }
   }
   finally { g.Restore(st); }
  }
 }

 protected override void OnMouseWheel(MouseEventArgs e)
 {
  // One wheel notch scales by 1.2 in or out. The pan update keeps the point under the cursor
  // fixed: with the centre at x 200, the cursor at 300 and pan 0, zooming in gives pan -20, so
  // that point lands at 200 + (-20) + 120 = 300.
  float f = e.Delta > 0 ? 1.2f : 1 / 1.2f;
  var ctr = new PointF(Width / 2f, Height / 2f);
  pan = new PointF(e.X - ctr.X - (e.X - ctr.X - pan.X) * f, e.Y - ctr.Y - (e.Y - ctr.Y - pan.Y) * f);
  zoom *= f; Invalidate();
 }
 protected override void OnMouseDown(MouseEventArgs e)
 {
  Focus();
  // Pan start and mouse-down position are both recorded; the drag only starts panning once the 4
  // px threshold in OnMouseMove is passed.
  drag = e.Location; panStart = pan; downAt = e.Location; moved = false;
 }
 private Point downAt;
 private bool moved;
 private ToolTip tip;
 protected override void OnMouseMove(MouseEventArgs e)
 {
  if (drag != null)
  {
   // Movement under 4 px (Manhattan distance) still counts as a click, so small jitter does not
   // pan.
   if (!moved && (Math.Abs(e.X - downAt.X) + Math.Abs(e.Y - downAt.Y)) > 4)
    moved = true;
   if (moved)
   {
    pan = new PointF(panStart.X + e.X - drag.Value.X, panStart.Y + e.Y - drag.Value.Y);
    Invalidate();
   }
   return;
  }
  // Without a held button, hover updates the cursor, tooltip and highlight only when the hovered
  // box changes.
  int h = HotAt(e.Location);
  if (h != hot)
  {
   hot = h; Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
   if (tip == null) tip = new ToolTip() { InitialDelay = 300 };
   tip.SetToolTip(this, h >= 0
    ? string.Join("\n", hotP[h].Select(p => p.Label + " = " + p.ShowText + " " + p.ShowUnit).ToArray())
      + "\nBấm để sửa"
    : "");
   Invalidate();
  }
 }
 protected override void OnMouseUp(MouseEventArgs e)
 {
  // A click is a left press released without passing the drag threshold; a pan never opens an
  // editor.
  bool click = drag != null && !moved && e.Button == MouseButtons.Left;
  drag = null;
  if (click)
  {
   int h = HotAt(e.Location);
   if (h >= 0) { hot = h; Edit(h); }
  }
 }
 private int HotAt(Point m)
 {
  int best = -1; float area = float.MaxValue;
  for (int i = 0; i < hotR.Count; i++)
  {
   // Each box is grown by 4 px on every side, so thin text stays easy to hit.
   RectangleF r = hotR[i]; r.Inflate(4, 4);
   // Smallest containing box wins, so a small box overlapped by a larger one stays reachable.
   if (r.Contains(m) && r.Width * r.Height < area) { area = r.Width * r.Height; best = i; }
  }
  return best;
 }
 // Matches the collected dimension boxes to their parameters; rebuilt on every redraw.
 private void FindHots(List<KeyValuePair<E, RectangleF>> dims)
 {
  hotR.Clear(); hotP.Clear();
  List<PvParam> all = null;
  // Any exception from Params leaves no hotspots instead of breaking the paint.
  if (dims != null && dims.Count > 0) { try { all = Params(); } catch { all = null; } }
  if (all != null && all.Count > 0)
  {
   var ds = new List<KeyValuePair<E, List<PvParam>>>();
   var bs = new List<RectangleF>();
   foreach (var kv in dims)
   {
    List<PvParam> ps = PvParam.ForDim(kv.Key, all);
    // Labels with no matching parameter get no box, which keeps hotR and hotP aligned.
    if (ps.Count == 0) continue;
    ds.Add(new KeyValuePair<E, List<PvParam>>(kv.Key, ps)); bs.Add(kv.Value);
   }
   PvParam.ResolveSpans(ds);
   for (int i = 0; i < ds.Count; i++) { hotR.Add(bs[i]); hotP.Add(ds[i].Value); }
  }
  // Drops a stale hover index when the redraw produced fewer boxes.
  if (hot >= hotR.Count) hot = -1;
 }
 private void PaintHots(Graphics g)
 {
  // Every box gets a dotted underline; only the hovered one also gets a filled, outlined
  // highlight.
  using (Pen dot = new Pen(Color.FromArgb(170, Amber), 1) { DashStyle = DashStyle.Dot })
   foreach (RectangleF r in hotR) g.DrawLine(dot, r.Left, r.Bottom + 1.5f, r.Right, r.Bottom + 1.5f);
  if (hot >= 0 && hot < hotR.Count)
  {
   RectangleF r = hotR[hot]; r.Inflate(3, 3);
   using (var br = new SolidBrush(Color.FromArgb(55, Amber))) g.FillRectangle(br, r);
   using (Pen p = new Pen(Amber, 1.2f)) g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
  }
 }

 private void Edit(int h)
 {
  // Ignored when no Apply callback is set or the index is outside the current boxes.
  if (Apply == null || h < 0 || h >= hotP.Count) return;
  PvBoxWin.Edit(this, hotR[h], hotP[h], Apply);
 }
 // Reads the visible, enabled text boxes of a two-column grid whose label ends in "(mm)".
 public static List<PvParam> GridParams(TableLayoutPanel t)
 {
  var l = new List<PvParam>();
  if (t == null) return l;
  foreach (Control c in t.Controls)
  {
   TextBox tb = c as TextBox;
   if (tb == null || !tb.Visible || !tb.Enabled) continue;
   TableLayoutPanelCellPosition pos = t.GetPositionFromControl(tb);
   if (pos.Column != 1) continue;
   Label lb = t.GetControlFromPosition(0, pos.Row) as Label;
   if (lb == null) continue;
   string label = lb.Text ?? "";
   // The last "(mm)" marks the unit; the text before it, trimmed, becomes the shown label, and the
   // full label text is kept as well.
   int u = label.LastIndexOf("(mm)", StringComparison.Ordinal);
   if (u < 0) continue;
   double v;
   // A comma is treated as a decimal point and parsing uses the invariant culture, so "12,5" and
   // "12.5" both read as 12.5; unparsable boxes are skipped.
   if (!double.TryParse((tb.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float,
    CultureInfo.InvariantCulture, out v)) continue;
   l.Add(new PvParam(label, label.Substring(0, u).Trim(), "mm", v));
  }
  return l;
 }
 public static string GridApply(TableLayoutPanel t, PvParam p, double v)
 {
  if (t == null || p == null) return "Không thấy ô thông số.";
  foreach (Control c in t.Controls)
  {
   TextBox tb = c as TextBox;
   if (tb == null) continue;
   TableLayoutPanelCellPosition pos = t.GetPositionFromControl(tb);
   Label lb = pos.Column == 1 ? t.GetControlFromPosition(0, pos.Row) as Label : null;
   if (lb == null || lb.Text != p.Key) continue;
   tb.Text = Math.Round(v).ToString("0", CultureInfo.InvariantCulture);
   return null;
  }
  return "Không thấy ô thông số.";
 }
 public void TestRender(int w, int h)
 {
  Size = new Size(w, h);
  using (Bitmap bmp = new Bitmap(w, h))
  using (Graphics g = Graphics.FromImage(bmp))
   OnPaint(new PaintEventArgs(g, new Rectangle(0, 0, w, h)));
 }
 public void TestPng(string path, int w, int h)
 {
  Size = new Size(w, h);
  using (Bitmap bmp = new Bitmap(w, h))
  {
   using (Graphics g = Graphics.FromImage(bmp)) OnPaint(new PaintEventArgs(g, new Rectangle(0, 0, w, h)));
   bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
  }
 }
 /// <summary>
 /// One entry per box: the parameter keys joined by commas, then "=" and the first parameter's
 /// ShowText.
 /// </summary>
 public List<string> TestHots
 {
  get
  {
   List<string> l = new List<string>();
   for (int i = 0; i < hotP.Count; i++)
    l.Add(string.Join(",", hotP[i].Select(p => p.Key).ToArray()) + "=" + hotP[i][0].ShowText);
   return l;
  }
 }
 public bool TestClick(int i)
 {
  if (i < 0 || i >= hotP.Count) return false;
  hot = i; Edit(i);
  // Reports whether Edit left PvBoxWin with an open parameter or with choices to offer.
  return PvBoxWin.OpenParam != null || PvBoxWin.TestChoices > 0;
 }
 protected override void OnDoubleClick(EventArgs e)
 {
  ResetView(); Invalidate();
 }
 protected override void OnPaint(PaintEventArgs pe)
 {
  Graphics g = pe.Graphics;
  g.Clear(BackColor);
  if (D == null) { hotR.Clear(); hotP.Clear(); return; }
  g.SmoothingMode = SmoothingMode.AntiAlias;
  g.TextRenderingHint = TextRenderingHint.AntiAlias;
  // The margin is 4 drawing units of D.S on each side; k is the smaller of the two fit ratios
  // times zoom, so the drawing keeps its aspect ratio.
  Bnd b = D.Bounds();
  double m = 4 * D.S;
  double wd = b.W + 2 * m, ht = b.Ht + 2 * m;
  double k = Math.Min(Width / wd, Height / ht) * zoom;
  double mx = (b.X0 + b.X1) / 2, my = (b.Y0 + b.Y1) / 2;
  float cx = Width / 2f + pan.X, cy = Height / 2f + pan.Y;
  // Maps drawing coordinates to pixels around the bounds centre, flipping y so drawing y grows
  // upward on screen.
  Func<double, double, PointF> P = delegate(double x, double y)
   { return new PointF((float)(cx + (x - mx) * k), (float)(cy - (y - my) * k)); };
  double ts = D.S;
  // Label boxes are only collected when both callbacks exist; otherwise every hotspot is cleared
  // after the loop.
  List<KeyValuePair<E, RectangleF>> dims = Params != null && Apply != null ? new List<KeyValuePair<E, RectangleF>>() : null;
  foreach (E e in D.Es)
  {
   Color c; if (!Col.TryGetValue(e.Ly, out c)) c = Color.White;
   // Pen width depends on the layer; layers not named here use 0.8 px.
   float pw = e.Ly == "THEP" ? 2.6f : e.Ly == "CAT" ? 3f : e.Ly == "THEPMB" ? 1.8f
    : e.Ly == "COC" ? 1.4f : (e.Ly == "BT" || e.Ly == "BANG") ? 1.1f : 0.8f;
   using (Pen pen = new Pen(c, pw))
   {
    if (e.Lt == "DASHED") pen.DashStyle = DashStyle.Dash;
    else if (e.Lt == "CENTER") pen.DashStyle = DashStyle.DashDot;
    switch (e.T)
    {
     case 'L': g.DrawLine(pen, P(e.X1, e.Y1), P(e.X2, e.Y2)); break;
     case 'C':
      { PointF q = P(e.X1, e.Y1); float r = (float)(e.R * k);
        g.DrawEllipse(pen, q.X - r, q.Y - r, 2 * r, 2 * r); break; }
     case 'D':
      { PointF q = P(e.X1, e.Y1);
        // Filled dots keep at least a 1.2 px radius so they stay visible when zoomed out.
        float r = (float)Math.Max(1.2, e.R * k);
        using (var br = new SolidBrush(c)) g.FillEllipse(br, q.X - r, q.Y - r, 2 * r, 2 * r);
        break; }
     case 'X':
      PvHatch(g, e, P, k, c);
      break;
     case 'K':
      { // circle callout: bubble beside x1, label inside it
       bool right = e.Ha != 'l';
       float r = (float)(e.R * k);
       // The bubble centre sits one radius from X1, to the right unless Ha is 'l', with the mark
       // text placed on the opposite side.
       PointF q = P(e.X1 + (right ? e.R : -e.R), e.Y1);
       g.DrawEllipse(pen, q.X - r, q.Y - r, 2 * r, 2 * r);
       Color tc; if (!Col.TryGetValue("TEXT", out tc)) tc = Color.White;
       Txt(g, tc, q, e.Pat, e.H * k, 'c', 'm', 0, false);
       // mark text on the other side of x1, in two lines unless Va is '0'
       string line1, line2; Dwg.SplitLab(e.S, out line1, out line2);
       double gx = right ? e.X1 - 0.34 * e.H : e.X1 + 0.34 * e.H; char ga = right ? 'r' : 'l';
       if (e.Va == '0') Txt(g, tc, P(gx, e.Y1), e.S, e.H * k, ga, 'm', 0, false);
       else
       {
        if (line1 != "") Txt(g, tc, P(gx, e.Y1 + 0.34 * e.H), line1, e.H * k, ga, 'b', 0, false);
        if (line2 != "") Txt(g, tc, P(gx, e.Y1 - 0.30 * e.H), line2, e.H * k, ga, 't', 0, false);
       }
       break; }
     case 'H':
      { double sd = e.Y2 > e.Y1 ? 1 : -1; double f = ts;
        foreach (double x in new[] { e.X1, e.X2 })
         g.DrawLine(pen, P(x, e.Y1 + sd * f), P(x, e.Y2 + sd * 1.5 * f));
        g.DrawLine(pen, P(Math.Min(e.X1, e.X2) - 1.5 * f, e.Y2), P(Math.Max(e.X1, e.X2) + 1.5 * f, e.Y2));
        foreach (double x in new[] { e.X1, e.X2})
         g.DrawLine(pen, P(x - 0.8 * f, e.Y2 - 0.8 * f), P(x + 0.8 * f, e.Y2 + 0.8 * f));
        // The shown length is the distance times Lf when Lf is positive, else the raw distance.
        string txt = Calc.I(Math.Abs(e.X2 - e.X1) * (e.Lf > 0 ? e.Lf : 1));
        double tw = 1.21 * f * txt.Length, tx = (e.X1 + e.X2) / 2;
        // Text width is estimated at 1.21 units per character; when it does not fit between the
        // ticks, the text moves past the larger end.
        if (tw > Math.Abs(e.X2 - e.X1) - 0.8 * f) tx = Math.Max(e.X1, e.X2) + tw / 2 + 1.4 * f;
        Txt(g, c, P(tx, e.Y2 + 0.7 * f), txt, 2.2 * f * k, 'c', 'b', 0, false);
        // click target: only in edit mode, only where the text is readable
        if (dims != null && 2.2 * f * k >= 4)
        {
         PointF tp = P(tx, e.Y2 + 0.7 * f); float hw = (float)(tw * k / 2), hh = (float)(2.2 * f * k * 1.2);
         dims.Add(new KeyValuePair<E, RectangleF>(e, new RectangleF(tp.X - hw, tp.Y - hh, 2 * hw, hh)));
        }
        break; }
     case 'V':
      { // vertical twin of the above
        double sd = e.X2 > e.X1 ? 1 : -1; double f = ts;
        foreach (double y in new[] { e.Y1, e.Y2 })
         g.DrawLine(pen, P(e.X1 + sd * f, y), P(e.X2 + sd * 1.5 * f, y));
        g.DrawLine(pen, P(e.X2, Math.Min(e.Y1, e.Y2) - 1.5 * f), P(e.X2, Math.Max(e.Y1, e.Y2) + 1.5 * f));
        foreach (double y in new[] { e.Y1, e.Y2 })
         g.DrawLine(pen, P(e.X2 - 0.8 * f, y - 0.8 * f), P(e.X2 + 0.8 * f, y + 0.8 * f));
        string txt = Calc.I(Math.Abs(e.Y2 - e.Y1) * (e.Lf > 0 ? e.Lf : 1));
        double tw = 1.21 * f * txt.Length, ty = (e.Y1 + e.Y2) / 2;
        if (tw > Math.Abs(e.Y2 - e.Y1) - 0.8 * f) ty = Math.Max(e.Y1, e.Y2) + tw / 2 + 1.4 * f;
        Txt(g, c, P(e.X2 - 0.7 * f, ty), txt, 2.2 * f * k, 'c', 'b', 90, false);
        if (dims != null && 2.2 * f * k >= 4)
        {
         PointF tp = P(e.X2 - 0.7 * f, ty); float hw = (float)(tw * k / 2), hh = (float)(2.2 * f * k * 1.2);
         // The text is rotated 90 degrees, so the box swaps width and height compared with the
         // horizontal case.
         dims.Add(new KeyValuePair<E, RectangleF>(e, new RectangleF(tp.X - hh, tp.Y - hw, hh, 2 * hw)));
        }
        break; }
     case 'P':
      { var q = e.Pts.Select(p => P(p[0], p[1])).ToArray();
        if (e.Cl) g.DrawPolygon(pen, q); else g.DrawLines(pen, q); break; }
     case 'T':
      Txt(g, c, P(e.X1, e.Y1), e.S, e.H * k, e.Ha, e.Va, e.Rot, e.Bold);
      // only keyed texts carry a param box, and only unrotated
      if (dims != null && !string.IsNullOrEmpty(e.K) && e.H * k >= 4 && Math.Abs(e.Rot) < 1e-6)
      {
       PointF a = P(e.X1, e.Y1);
       // Width is estimated at 0.55 of the height per character, then the box is shifted to match
       // the same alignment Txt uses.
       float w = (float)(0.55 * e.H * k * (e.S ?? "").Length), hh = (float)(e.H * k * 1.2);
       float x = e.Ha == 'c' ? a.X - w / 2 : (e.Ha == 'r' ? a.X - w : a.X);
       float y = e.Va == 'm' ? a.Y - hh / 2 : (e.Va == 't' ? a.Y : a.Y - hh);
       dims.Add(new KeyValuePair<E, RectangleF>(e, new RectangleF(x, y, w, hh)));
      }
      break;
    }
   }
  }
  if (dims != null)
  {
   FindHots(dims);
   PaintHots(g);
  }
  else { hotR.Clear(); hotP.Clear(); }
 }
 // Draws Arial text of the given pixel height, aligned horizontally (l/c/r) and vertically (t/m/b) to the anchor.
 internal static void Txt(Graphics g, Color c, PointF p, string s, double hpx, char ha, char va, double rot, bool bold)
 {
  // Text under 4 px is not drawn, which also keeps tiny fonts from being created.
  if (hpx < 4) return;
  using (Font f = new Font("Arial", (float)(hpx * 1.25), bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
  using (SolidBrush br = new SolidBrush(c))
  {
   SizeF s0 = g.MeasureString(s, f, PointF.Empty, StringFormat.GenericTypographic);
   float dx = ha == 'r' ? -s0.Width : (ha == 'c' ? -s0.Width / 2 : 0);
   // t = top at the anchor, m = roughly centred, otherwise the ascent ends at the anchor
   float asc = (float)(hpx * 1.25 * (float)f.FontFamily.GetCellAscent(f.Style) / f.FontFamily.GetEmHeight(f.Style));
   float dy = va == 't' ? 0 : (va == 'm' ? -asc / 2 - (float)hpx * 0.1f : -asc);
   GraphicsState st = g.Save();
   g.TranslateTransform(p.X, p.Y);
   // The angle is negated because the screen y axis points down, so positive angles turn text
   // counterclockwise on screen.
   if (rot != 0) g.RotateTransform((float)(-rot));
   g.DrawString(s, f, br, dx, dy, StringFormat.GenericTypographic);
   g.Restore(st);
  }
 }
}
}
