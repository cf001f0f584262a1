/*
 * Builds a framed note block in an AutoCAD drawing: a header and dash items word-wrapped to a
 * paper width scaled by S, optional legend rows with caller-drawn swatches, and a closed polyline
 * around them. The constructor opens model space for write, picks a text style and registers the
 * xdata app name, so an instance only works inside its live transaction. Text width is measured by
 * appending and erasing a temporary DBText, with results cached per height and string. Size runs
 * the same Wrap and Measure path as Make, so a caller can reserve space before placing, and Make
 * returns every entity it appends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace TorvoLia {
sealed class NoteBlock {
    public const double TextH = 2.5, LineK = 1.7, Pad = 2.0, WrapW = 80.0;
    public const string Layer = "KT-GHICHU", App = "VNM_NOTE", Head = "GHI CHÚ:";
    public const string SeeStruct = "XEM BẢN VẼ KẾT CẤU", SeeMep = "XEM BẢN VẼ ĐIỆN NƯỚC";
    public const string ByOwnerChoice = "DO CHỦ ĐẦU TƯ CHỈ ĐỊNH", ByRule = "THEO QUY ĐỊNH", CheckSize = "- KIỂM TRA KÍCH THƯỚC THỰC TẾ TRƯỚC KHI THI CÔNG";

    public static string Up(string s) { return (s ?? "").ToUpper(System.Globalization.CultureInfo.InvariantCulture); }
    /// <summary>
    /// Strips one leading dash and the space around it, so "-abc" and "  - abc" both become "-
    /// ABC".
    /// </summary>
    public static string Item(string s) { s = (s ?? "").Trim(); if (s.StartsWith("-")) s = s.Substring(1).TrimStart(); return "- " + Up(s); }
    public static List<string> Block(IEnumerable<string> items)
    { var r = new List<string> { Head }; foreach (string l in items) if (!string.IsNullOrWhiteSpace(l)) r.Add(Item(l)); return r; }
    public static List<string> KeepSlope(List<string> lines)
    { for (int i = 0; i < lines.Count; i++) lines[i] = System.Text.RegularExpressions.Regex.Replace(lines[i] ?? "", @"(^|[\s(,:])I ?= ?(\d)", m => m.Groups[1].Value + "i = " + m.Groups[2].Value); return lines; }
    public static void Mark(Entity e, string id)
    { using (var rb = new ResultBuffer(new TypedValue(1001, App), new TypedValue(1000, id))) e.XData = rb; }

    /// <summary>
    /// First 12 hex characters of a new GUID.
    /// </summary>
    public readonly string Id = Guid.NewGuid().ToString("N").Substring(0, 12);
    readonly Transaction tr; readonly Database db; readonly BlockTableRecord ms;
    readonly double S; readonly ObjectId sid; readonly double wf;
    readonly Dictionary<string, double> tw = new Dictionary<string, double>();

    public NoteBlock(Transaction tr, Database db, double S)
    { this.tr = tr; this.db = db; this.S = S;
      ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
      TextStyleTableRecord st = null; var tt = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
      // Falls back from KT-TEXT to DALMERIX to the drawing's current text style.
      sid = tt.Has("KT-TEXT") ? tt["KT-TEXT"] : (tt.Has("DALMERIX") ? tt["DALMERIX"] : db.Textstyle);
      try { st = (TextStyleTableRecord)tr.GetObject(sid, OpenMode.ForRead); } catch { }
      // A style that cannot be read, or has a non-positive XScale, gives width factor 1.0.
      wf = st != null && st.XScale > 0 ? st.XScale : 1.0;
      var ra = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
      // Registers App only when it is absent, so Mark's xdata has a registered application.
      if (!ra.Has(App)) { ra.UpgradeOpen(); var a = new RegAppTableRecord { Name = App }; ra.Add(a); tr.AddNewlyCreatedDBObject(a, true); } }

    DBText Txt(double x, double y, string s, double h)
    { return new DBText { TextString = s ?? "", Height = h, WidthFactor = wf, TextStyleId = sid,
          Position = new Point3d(x, y, 0), Layer = Layer, ColorIndex = 256 }; }

    double Tw(string s, double h)
    { if (string.IsNullOrEmpty(s)) return 0;
      // The round-trip format keeps heights that differ only slightly from sharing a cache entry.
      string key = h.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "|" + s;
      double v; if (tw.TryGetValue(key, out v)) return v; v = 0;
      try { var t = Txt(0, 0, s, h); ms.AppendEntity(t); tr.AddNewlyCreatedDBObject(t, true);
            // The temporary text is erased in finally, and any failure leaves v at 0.
            try { var e = t.GeometricExtents; v = e.MaxPoint.X - e.MinPoint.X; } finally { t.Erase(); } } catch { }
      // Estimate when measuring fails: 10 characters at h = 2.5 and wf = 1 give 10 × 0.62 × 2.5 =
      // 15.5.
      if (!(v > 0)) v = s.Length * 0.62 * h * wf; tw[key] = v; return v; }

    public sealed class Legend { public string Text; public Func<double, double, double, double, List<Entity>> Draw; public Action<Entity, double, double, double, double> Post;
        public Legend(string text, Func<double, double, double, double, List<Entity>> draw, Action<Entity, double, double, double, double> post = null) { Text = text; Draw = draw; Post = post; } }
    sealed class Row { public double Dx; public string T; }

    List<Row> Wrap(IList<string> lines, double h, double wrap)
    {
        var r = new List<Row>();
        foreach (string raw in lines)
        {
            string line = raw == null ? "" : raw.TrimEnd();
            if (line.Length == 0) continue;
            bool item = line.StartsWith("- ", StringComparison.Ordinal);
            // Continuation rows are indented by the width of "- ", and by at least 0.6h, so
            // wrapped text lines up under the item's first word.
            double ix = item ? Math.Max(0.6 * h, Tw("- X", h) - Tw("X", h)) : 0;
            var body = (item ? line.Substring(2) : line).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // Joins "a = b" into one token so an equation never wraps; k-- rechecks the same
            // position after the removal.
            for (int k = 1; k + 1 < body.Count; k++) if (body[k] == "=") { body[k - 1] = body[k - 1] + " = " + body[k + 1]; body.RemoveRange(k, 2); k--; }
            string cur = item ? "- " : ""; bool first = true, curHas = false;
            for (int k = 0; k < body.Count; k++)
            { string tok = body[k]; string cand = curHas ? cur + " " + tok : cur + tok;
              double dx = first ? 0 : ix; double w = dx + Tw(cand, h);
              // Breaks before a token that pushes the row past wrap, but a last token may
              // overshoot by up to 12%: with wrap 200 a final width of 220 stays on the row.
              if (curHas && w > wrap && !(k == body.Count - 1 && w <= 1.12 * wrap)) { r.Add(new Row { Dx = dx, T = cur }); first = false; cur = tok; curHas = true; }
              else { cur = cand; curHas = true; } }
            // Flushes the last partial row; the first row of each line has no indent.
            if (curHas || cur.Length > 0) r.Add(new Row { Dx = first ? 0 : ix, T = cur }); }
        return r;
    }

    double WrapOf(IList<Legend> legs, double wrapPaper)
    { double h = TextH * S, wrap = wrapPaper * S;
      // Widens wrap so the longest legend label fits after its 4h swatch and 1.2h gap.
      if (legs != null && legs.Count > 0) wrap = Math.Max(wrap, legs.Max(g => 4 * h + 1.2 * h + Tw(Up(g.Text), h))); return wrap; }

    void Measure(List<Row> rows, IList<Legend> legs, out double w, out double hgt)
    { double h = TextH * S, line = LineK * h, b = Pad * S, sw = 4 * h, gap = 1.2 * h;
      double w1 = rows.Count > 0 ? rows.Max(r => r.Dx + Tw(r.T, h)) : 0;
      if (legs != null && legs.Count > 0) w1 = Math.Max(w1, legs.Max(g => sw + gap + Tw(Up(g.Text), h)));
      // Height is padding top and bottom, one text height, a line step per extra row and 0.3h of
      // slack. With S = 1 and three rows and no legends that is 4 + 2.5 + 8.5 + 0.75 = 15.75.
      w = w1 + 2 * b; hgt = 2 * b + h + Math.Max(0, rows.Count - 1) * line + 0.3 * h + (legs != null && legs.Count > 0 ? 0.6 * h + legs.Count * 1.3 * line : 0); }

    public double[] Size(IList<string> lines, IList<Legend> legs = null, double wrapPaper = WrapW)
    { double w, hgt; Measure(Wrap(lines, TextH * S, WrapOf(legs, wrapPaper)), legs, out w, out hgt); return new[] { w, hgt }; }

    public List<Entity> Make(BlockTableRecord into, IList<string> lines, double x, double y, int corner = 0, IList<Legend> legs = null, double wrapPaper = WrapW)
    { double h = TextH * S, line = LineK * h, b = Pad * S, sw = 4 * h, gap = 1.2 * h;
      var rows = Wrap(lines ?? new List<string>(), h, WrapOf(legs, wrapPaper));
      double w, hgt; Measure(rows, legs, out w, out hgt);
      // corner picks which frame corner sits at (x, y): 0 top-left, 1 top-right, 2 bottom-left, 3
      // bottom-right.
      double L = corner == 1 || corner == 3 ? x - w : x;
      double T = corner == 2 || corner == 3 ? y + hgt : y;
      var outEnts = new List<Entity>();
      Action<Entity> add = e => { into.AppendEntity(e); tr.AddNewlyCreatedDBObject(e, true); outEnts.Add(e); };
      double ty = T - b - h;
      foreach (Row r in rows) { add(Txt(L + b + r.Dx, ty, r.T, h)); ty -= line; }
      if (legs != null && legs.Count > 0)
      { ty += line - 2.505 * h;
        double sx = L + b, swW = sw, tx = sx + swW + 1.2 * h;
        foreach (Legend g in legs)
        { double sy = ty + 0.5 * h, bt = sy - 0.7 * h, top = sy + 0.7 * h;
          // Any entities returned by Draw are appended, and Post is called on each one with the
          // same box.
          try { var drawn = g.Draw == null ? null : g.Draw(sx, bt, sx + swW, top); if (drawn != null) foreach (Entity e in drawn) { add(e); if (g.Post != null) g.Post(e, sx, bt, sx + swW, top); } }
          catch (Exception ex) { RibbonUi.Log("Ghi chu ky hieu " + g.Text + ": " + ex.Message); }
          add(Txt(tx, ty, Up(g.Text), h)); ty -= 1.3 * line; } }
      var pl = new Polyline { Layer = Layer, Closed = true, ColorIndex = 256 };
      Point2d[] v = new[] { new Point2d(L, T - hgt), new Point2d(L + w, T - hgt), new Point2d(L + w, T), new Point2d(L, T) };
      for (int i = 0; i < v.Length; i++) pl.AddVertexAt(i, v[i], 0, 0, 0);
      add(pl);
      try { var ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            var names = new[] { "KT-02-13", "KT-02-18", "KT-02-25", "ACAD_ISO02W100" };
            string lt = names.FirstOrDefault(n => ltt.Has(n));
            // Uses the first linetype found; KT- types scale by S, others by 0.3 × S, and if none
            // exists the frame keeps its default linetype.
            if (lt != null) { pl.LinetypeId = ltt[lt]; pl.LinetypeScale = lt.StartsWith("KT-", StringComparison.OrdinalIgnoreCase) ? S : 0.3 * S; } }
      catch (Exception e) { RibbonUi.Log("Ghi chu khung: " + e.Message); }
      return outEnts; }
}
}
