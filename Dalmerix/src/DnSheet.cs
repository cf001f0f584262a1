/*
 * Builds the calculation report, the electrical and water schematic diagrams, the bill of
 * quantities and the symbol legend as entities in the current AutoCAD drawing. Each public entry
 * point reads the floors, locks the document, opens one transaction and, when there is something
 * to draw, calls Begin to erase its own earlier output and get a Pen; it then draws and commits.
 * Pen maps local diagram units to drawing coordinates (origin plus scale) and tags every entity it
 * creates. Flow lays report headings, paragraphs and tables into two-column pages through a Pen.
 * The static field Hs is shared state: WaterDiagram sets it before anything calls Lv or Levels, so
 * the water layouts depend on that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

// THUYẾT MINH TÍNH TOÁN + SƠ ĐỒ NGUYÊN LÝ (điện, cấp thoát nước)
namespace TorvoLia
{
  /// <summary>
  /// All drawing runs inside the caller's transaction, which is handed down through Pen, so nothing
  /// reaches the drawing unless the public method commits.
  /// </summary>
  public static class DnSheet
  {
    /// <summary>
    /// Invariant culture formats integer counts and is the base for F1, F2 and Fv, which then
    /// replace the decimal point with a comma.
    /// </summary>
    private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    /// <summary>bề rộng khung một tủ trên sơ đồ nguyên lý cấp điện</summary>
    private const double PanelW = 120;
    /// <summary>
    /// Only DuPct reads this value. It matches the resistivity printed in the report text, so
    /// changing it alone makes the printed formula and the computed drops disagree.
    /// </summary>
    const double Rho = 0.0225;          // đồng, Ω·mm²/m
    /// <summary>
    /// Lv, Levels and both water diagrams read this floor-to-floor spacing. It is static and
    /// mutable, so it keeps whatever value the most recent WaterDiagram run set.
    /// </summary>
    static double Hs = 32;              // chiều cao tầng trên sơ đồ; WaterDiagram đặt lại theo số tầng

    // ================================================================
    // THUYẾT MINH TÍNH TOÁN
    // ================================================================

    /// <summary>dòng chữ thuyết minh: 2 cột mỗi trang, trang cách nhau 428 theo phương X;
    /// khối nào không vừa cột hiện tại sẽ sang cột phải / trang mới.</summary>
    private sealed class Flow
    {
      /// <summary>
      /// Page frame size in local units; PW + PageGap = 428, which is the X step between pages in
      /// NewPage.
      /// </summary>
      public const double PW = 368, PH = 205;   // khổ trang
      /// <summary>
      /// The two columns fill the page exactly: 2·173 + 10 + 2·Mx = 368 = PW.
      /// </summary>
      public const double ColW = 173, ColGap = 10;
      /// <summary>
      /// Content runs from Y = −Top = −17 down to −PH + Bot = −198; Fits, Tab and LastFill use that
      /// −198 floor.
      /// </summary>
      public const double Mx = 6, Top = 17, Bot = 7;   // mép trang
      public const double PageGap = 60;
      /// <summary>
      /// Every frame, line and text goes through this Pen, so a Flow is only usable while the Pen's
      /// transaction is open.
      /// </summary>
      private readonly Pen G;
      /// <summary>
      /// NewPage writes this heading on every page, followed by " — TRANG n" with a one-based page
      /// number.
      /// </summary>
      private readonly string head;
      public int Col;                    // 0 = cột trái, 1 = cột phải
      /// <summary>
      /// Y is the write cursor, negative and moving downwards. ColTop is where the right column
      /// restarts; it is normally −17 but is lowered below a wide table.
      /// </summary>
      public double Y, ColTop;
      /// <summary>
      /// NewPage adds this offset to the page index, so a second Flow can continue after an earlier
      /// one's pages, as Report does with fe.Page + 1.
      /// </summary>
      private readonly int pageBase;
      /// <summary>
      /// K = 1 gives normal spacing. Fit retries with 0.88, which shrinks table row heights;
      /// through the K &lt; 1 tests it also shrinks the heading reserve, line pitch and paragraph
      /// gap.
      /// </summary>
      private readonly double K;         // hệ số khoảng cách dòng / bảng
      /// <summary>
      /// Page starts at −1 so the constructor's NewPage makes page 0; after drawing, Page + 1 is
      /// the number of pages.
      /// </summary>
      public int Page = -1;
      /// <summary>
      /// Left X of each page, indexed by Page; X0 reads the entry for the current page.
      /// </summary>
      public readonly List<double> PageX = new List<double>();
      /// <summary>
      /// The constructor draws the first page frame at once, so creating a Flow already makes
      /// entities; they are recorded in Pen.Made while Fit is active.
      /// </summary>
      public Flow(Pen g, string head, int pageBase = 0, double k = 1) { G = g; this.head = head; this.pageBase = pageBase; K = k; NewPage(); }
      /// <summary>mức lấp đầy trang cuối (0 … 1).</summary>
      public double LastFill => (Col + Math.Min(1, (ColTop - Y) / (198 + ColTop))) / 2;
      /// <summary>
      /// Left edge of the current column: page X plus the 6 margin, plus 183 (ColW + ColGap) for
      /// the right column.
      /// </summary>
      public double X0 => PageX[Page] + Mx + Col * (ColW + ColGap);
      public void NewPage()
      {
        Page++;
        // Example: with pageBase 2, page 0 sits at X = 856.
        double x = (pageBase + Page) * 428;
        PageX.Add(x);
        // The frame, the heading at y −7 and the rule at y −11 all lie above −Top, so content
        // starting at −17 clears them.
        G.Rect(x, -PH, x + PW, 0, "DN-BANG");
        G.T(head + " — TRANG " + (Page + 1), x + Mx, -7, 4.2, 0, 0, "DN-CHU");
        G.L(x + Mx, -11, x + PW - Mx, -11, "DN-BANG");   // nét kẻ dưới tiêu đề trang
        // Resetting ColTop to −Top here clears any lowering left by a wide table on the previous
        // page.
        Col = 0; Y = ColTop = -Top;
      }
      /// <summary>
      /// From the left column, the right column restarts at ColTop rather than −17, so it stays
      /// clear of wide tables above; from the right column, a new page starts.
      /// </summary>
      private void NextCol() { if (Col == 0) { Col = 1; Y = ColTop; } else NewPage(); }
      /// <summary>
      /// A block of height h fits if its bottom stays at or above −198. Example: Y = −190 and h = 9
      /// give −199, so it does not fit.
      /// </summary>
      private bool Fits(double h) { return Y - h >= -198; }
      /// <summary>đảm bảo còn đủ chỗ cho một khối h; sang cột phải / trang mới nếu thiếu.</summary>
      public void Need(double h) { if (!Fits(h)) NextCol(); }
      /// <summary>khối rộng 2 cột: bắt đầu ở cột trái, nếu không thì trang mới.</summary>
      public void Wide(double h = 40) { if (Col == 1 || !Fits(h)) NewPage(); }
      /// <summary>
      /// H1 reserves 48 (30 when condensed) although the heading itself uses only 9. The heading
      /// therefore moves on unless some following text also fits below it.
      /// </summary>
      public void H1(string s)
      {
        Need(K < 1 ? 30 : 48);
        // The heading takes 9 units in all: 2.5 above, text placed 1.8 below that, then 6.5 more.
        Y -= 2.5;
        G.T(s, X0, Y - 1.8, 3.4, 0, 0, "DN-CHU");
        Y -= 6.5;
      }
      public void H2(string s)
      {
        // Same pattern as H1, with a 28 reserve; the subheading takes 6 units.
        Need(28);
        Y -= 1;
        G.T(s, X0, Y - 1.5, 2.8, 0, 0, "DN-CHU");
        Y -= 5;
      }
      /// <summary>
      /// Each wrapped line is checked and placed separately, so a paragraph can break across
      /// columns or pages at any line.
      /// </summary>
      public void P(string s, bool dash = false, double h = 2.3)
      {
        const double DashW = 4;                       // lề đầu dòng cho gạch đầu mục
        bool first = true;
        // For dash items the wrap width shrinks by DashW, so continuation lines line up with the
        // first line's text rather than with the dash.
        foreach (string ln in Wrap(s, ColW - (dash ? DashW : 0), h))
        {
          // Line pitch for the default height: 2.3 × 1.75 = 4.025 at K = 1, and 2.3 × 1.6 = 3.68
          // when condensed.
          double lh = h * (K < 1 ? 1.6 : 1.75);
          Need(lh);
          // The dash is drawn only on the first wrapped line; every text line sits 0.6·h below the
          // cursor.
          if (dash && first) G.T("-", X0 + 1, Y - h * 0.6, h, 0, 0, "DN-CHU");
          G.T(ln, X0 + (dash ? DashW : 0), Y - h * 0.6, h, 0, 0, "DN-CHU");
          Y -= lh;
          first = false;
        }
        // This paragraph gap is applied even when the text produced no lines.
        Y -= K < 1 ? 0.5 : 0.8;
      }
      /// <summary>
      /// rows[0] is the header and is repeated on every part. Indexes in bold refer to the full row
      /// list, and al gives each column's alignment.
      /// </summary>
      public void Tab(double[] w, List<string[]> rows, double rh = 5.6, int[] al = null,
        HashSet<int> bold = null, bool wide = false)
      {
        if (wide && Col == 1) NewPage();   // bảng rộng cả 2 cột không bắt đầu ở cột phải
        // Row height scales with K: 5.6 becomes 4.928 at 0.88.
        rh *= K;
        // Starting at 1 skips the header; the loop ends once every data row has been placed.
        int i = 1;
        while (i < rows.Count)
        {
          // Example: Y = −17 and rh = 5.6 give floor(181 / 5.6) = 32, minus 1, so 31 data rows
          // fit.
          int fit = (int)Math.Floor((Y - (-198)) / rh) - 1;   // -1 = dòng tiêu đề (lặp lại)
          // With fewer than 3 rows of room the part moves on instead of drawing a tiny fragment;
          // continue then recomputes fit at the new position.
          if (fit < 3) { if (wide) NewPage(); else NextCol(); continue; }
          var sub = new List<string[]> { rows[0] };
          var bd = new HashSet<int>();
          for (int n = 0; n < fit && i < rows.Count; n++, i++)
          {
            sub.Add(rows[i]);
            // Bold indexes are remapped from the full list to positions inside this part, whose
            // row 0 is the repeated header.
            if (bold != null && bold.Contains(i)) bd.Add(sub.Count - 1);
          }
          double h = G.Table(X0, Y, w, sub, rh, al, bd);
          // Each part is followed by 3 units of space.
          Y -= h + 3;
          // A wide table spans both columns, so the right column must later start below it; moving
          // ColTop down to the cursor does that.
          if (wide) ColTop = Y;
        }
        Y -= 1;
      }
      /// <summary>ngắt dòng theo số ký tự ước tính từ độ rộng <paramref name="w"/> và chiều cao chữ.</summary>
      private static IEnumerable<string> Wrap(string s, double w, double h)
      {
        // The character limit assumes 0.56·h per character and is never below 10. Example: ColW
        // 173 and h 2.3 give 173 / 1.288 = 134 characters per line.
        int lim = Math.Max(10, (int)(w / (h * 0.56)));
        // Null text becomes one empty word and yields no line. Words split on single spaces only,
        // and a word longer than the limit stays unbroken on its own line.
        var words = (s ?? "").Split(' ');
        string line = "";
        foreach (string wd in words)
        {
          // A line is emitted only when it is non-empty, so no blank lines are produced.
          if (line.Length > 0 && line.Length + 1 + wd.Length > lim) { yield return line; line = ""; }
          line = line.Length == 0 ? wd : line + " " + wd;
        }
        if (line.Length > 0) yield return line;
      }
    }

    /// <summary>bút vẽ sơ đồ: toạ độ cục bộ × S quanh gốc O, mọi thực thể gắn nhãn SODO</summary>
    private sealed class Pen
    {
      /// <summary>
      /// Every DnCad call receives this transaction and database; Pen draws only while the caller's
      /// transaction is open.
      /// </summary>
      public Transaction Tr;
      public Database Db;
      /// <summary>
      /// All local coordinates, text heights and symbol sizes are multiplied by S, so layout values
      /// throughout this class are in unscaled units.
      /// </summary>
      public double S;            // tỷ lệ bản vẽ
      public string Kind;         // TM | DIEN | NUOC | CHUTHICH | THONGKE
      public DnPt O;              // gốc sơ đồ trên bản vẽ
      /// <summary>khi không null: mọi thực thể tạo ra đều được thêm vào đây (cho <see cref="DnSheet.Fit"/> xoá bản dựng bị loại).</summary>
      public List<Entity> Made;
      /// <summary>
      /// Example: O = (1000, 2000), S = 50 and local (2, −3) give (1100, 1850).
      /// </summary>
      private DnPt P(double x, double y) { return new DnPt(O.X + x * S, O.Y + y * S); }
      /// <summary>
      /// Every entity passes through here, so Begin can later find and erase an earlier output by
      /// its "SODO" and Kind tags.
      /// </summary>
      private void Tag(Entity e)
      {
        DnCad.Put(e, new[] { "SODO", Kind });
        if (Made != null) Made.Add(e);
      }
      public void L(double x0, double y0, double x1, double y1, string ly = "DN-SODO")
      {
        Tag(DnCad.Ln(Tr, Db, P(x0, y0), P(x1, y1), ly));
      }
      public void Rect(double x0, double y0, double x1, double y1, string ly = "DN-SODO")
      {
        // Closed four-vertex polyline built from two opposite corners, in any order.
        Tag(DnCad.Poly(Tr, Db, new List<DnPt> { P(x0, y0), P(x1, y0), P(x1, y1), P(x0, y1) }, null, ly, true));
      }
      public void T(string s, double x, double y, double h, int align = 0, double rot = 0,
        string ly = "DN-CHU")
      {
        // Text height is scaled by S, like the coordinates.
        Tag(DnCad.Text(Tr, Db, s, P(x, y), h * S, rot, ly, align));
      }
      /// <summary>
      /// The symbol is scaled by S·k, so k = 1 gives the block's own size in local units.
      /// </summary>
      public void Sym(string code, double x, double y, double k = 1, double rot = 0, string ly = "DN-D-THIETBI")
      {
        BlockReference br = DnCad.Sym(Tr, Db, code, P(x, y), rot, S * k, ly);
        Tag(br);
      }
      /// <summary>
      /// Each point is {x, y} or {x, y, value}. The third entry goes into a per-vertex list for
      /// DnCad.Poly, with 0 when absent; lt is scaled by S only when positive.
      /// </summary>
      public void Pl(List<double[]> pts, string ly, double lt = 0)
      {
        Tag(DnCad.Poly(Tr, Db, pts.Select(a => P(a[0], a[1])).ToList(), pts.Select(a => a.Length > 2 ? a[2] : 0.0).ToList(),
          ly, false, lt > 0 ? lt * S : 0));
      }
      /// <summary>aptomat trên nhánh ngang từ (x, y)→(x+8, y); aptomat chống giật thêm vòng tròn nhỏ phía sau.</summary>
      public void Mcb(double x, double y, bool rcd)
      {
        // Breaker box spanning x to x+8 and y±2, with a diagonal stroke.
        Rect(x, y - 2, x + 8, y + 2);
        L(x + 1.5, y - 2, x + 6.5, y + 2);
        if (rcd)
        {
          // The extra circle is centred 10 right of x with radius 1.2, so it spans x + 8.8 to x +
          // 11.2. That is why PanelDiagram resumes the branch 21.2 after the bus for these
          // breakers instead of 18. The circle is appended directly rather than through DnCad,
          // then tagged like everything else.
          var v = new Circle(new Point3d(O.X + (x + 10) * S, O.Y + y * S, 0), Vector3d.ZAxis, 1.2 * S);
          v.Layer = "DN-SODO";
          Circle c = v;
          DnCad.Ms(Tr, Db).AppendEntity(c);
          Tr.AddNewlyCreatedDBObject(c, true);
          Tag(c);
        }
      }

      /// <summary>bảng: góc trái trên (x,y); có khung + kẻ ngang, kẻ dọc. Trả về chiều cao bảng.</summary>
      public double Table(double x, double y, double[] w, List<string[]> rows, double rh = 7,
        int[] align = null, HashSet<int> bold = null)
      {
        // Table height is simply rows × rh, and the total width is the sum of w.
        double wt = w.Sum(), h = rows.Count * rh;
        Rect(x, y - h, x + wt, y, "DN-BANG");
        // Row separators start at r = 1. The one under the header goes on layer DN-SODO; the
        // others go on DN-BANG.
        for (int r = 1; r < rows.Count; r++)
          L(x, y - r * rh, x + wt, y - r * rh, r == 1 ? "DN-SODO" : "DN-BANG");   // kẻ dưới dòng tiêu đề
        double cx = x;
        // Only the inner column separators are drawn here; the outer edges come from the frame.
        for (int c = 0; c < w.Length - 1; c++) { cx += w[c]; L(cx, y, cx, y - h, "DN-BANG"); }
        for (int r = 0; r < rows.Count; r++)
        {
          cx = x;
          // Text is centred vertically in each row.
          double ty = y - (r + 0.5) * rh;
          // Missing cells at the end of a row stay blank, and cells beyond the length of w are
          // ignored.
          for (int c = 0; c < w.Length && c < rows[r].Length; c++)
          {
            string s = rows[r][c] ?? "";
            // Header cells are always centred. Other cells use align[c] (0 left, 1 centre, 2
            // right), or left when no entry exists.
            int al = r == 0 ? 1 : align != null && c < align.Length ? align[c] : 0;
            // Header and bold rows use 2.2 text; other rows use 2.0.
            double th = r == 0 || bold != null && bold.Contains(r) ? 2.2 : 2.0;
            if (s != "")
            {
              string fit = Fit(s, w[c], th);
              // Left- and right-aligned text stays 1.2 inside the cell edge; centred text sits at
              // the middle of the cell.
              double tx = al == 0 ? cx + 1.2 : al == 1 ? cx + w[c] / 2 : cx + w[c] - 1.2;
              T(fit, tx, ty, th, al);
            }
            cx += w[c];
          }
        }
        return h;
      }
      /// <summary>Cắt bớt cho vừa ô theo độ rộng ước tính ~0,62·chiều cao chữ mỗi ký tự.</summary>
      private static string Fit(string s, double w, double h)
      {
        // Example: w = 60 and h = 2.0 give a limit of 60 / 1.24 = 48, so a 50-character text
        // becomes its first 47 characters plus "…". Cells too narrow for 5 characters (lim ≤ 4)
        // keep the full text.
        int lim = (int)(w / (h * 0.62));
        return s.Length <= lim || lim <= 4 ? s : s.Substring(0, lim - 1) + "…";
      }

      /// <summary>cắt bảng dài thành nhiều bảng đặt cạnh nhau theo ngưỡng chiều cao <paramref name="maxH"/>: mỗi phần lặp dòng tiêu đề,
      /// tiêu đề phần sau ghi (TIẾP); phần cuối chừa thêm <paramref name="tail"/> bên dưới.
      /// Trả về mỗi phần {x trái, chỉ số dòng đầu, số dòng, y đáy}.</summary>
      public List<double[]> Chunks(double x, double y, string title, double[] w, List<string[]> rows, double rh,
        int[] align, HashSet<int> bold, double maxH,
        double gap = 60, double tail = 0)
      {
        var loc = new List<double[]>();
        // Rows per part come from the height limit, minus one for the repeated header, with a
        // minimum of 3. capLast does the same for the last part, with tail reserved below it.
        int cap = Math.Max(3, (int)Math.Floor(maxH / rh) - 1);
        int capLast = Math.Max(3, (int)Math.Floor((maxH - tail) / rh) - 1);
        // n is the number of data rows, at least 1, so the divisions below never divide by zero.
        int n = Math.Max(1, rows.Count - 1), cuts;
        // Starts with the fewest parts the normal cap allows, then adds parts until an even split
        // fits the last part's smaller cap. Example with ElecDiagram's values (maxH 203, rh 6,
        // tail 17): cap is 32 and capLast 30, and n = 70 gives 3 parts.
        for (cuts = (n + cap - 1) / cap; (n + cuts - 1) / cuts > capLast && cuts < n; cuts++) ;
        // Rows are spread evenly (rounded up), so those 70 rows become parts of 24, 24 and 22
        // rather than 32, 32 and 6.
        cap = (n + cuts - 1) / cuts;
        double wt = w.Sum();
        // The part == 0 test guarantees one part, holding only the header, even when there are no
        // data rows.
        for (int i = 1, part = 0; i < rows.Count || part == 0; part++)
        {
          var sub = new List<string[]> { rows[0] };
          var bold1 = new HashSet<int>();
          int first = i;
          for (int k = 0; k < cap && i < rows.Count; k++, i++)
          {
            sub.Add(rows[i]);
            if (bold != null && bold.Contains(i)) bold1.Add(sub.Count - 1);
          }
          // Parts sit side by side, each one the table width plus gap to the right of the previous
          // one.
          double x0 = x + part * (wt + gap);
          // The title sits 6 above each table; later parts get " (TIẾP)".
          T(part == 0 ? title : title + " (TIẾP)", x0, y + 6, 4, 0, 0, "DN-CHU");
          Table(x0, y, w, sub, rh, align, bold1);
          // Each entry is {left x, index of the part's first data row in rows, number of data
          // rows, bottom y}. Callers place their notes under the last entry.
          loc.Add(new double[] { x0, first, i - first, y - sub.Count * rh });
        }
        return loc;
      }
    }

    /// <summary>dựng <paramref name="draw"/> ở hệ số 1; nếu trang cuối lấp chưa tới 1/4 thì dựng lại ở 0,88,
    /// giữ bản ít trang hơn và xoá các thực thể của bản còn lại.</summary>
    private static Flow Fit(Pen g, Func<double, Flow> draw)
    {
      // Recording starts before the first draw, so the page frames made by the Flow constructor
      // are captured too.
      g.Made = new List<Entity>();
      var r = draw(1);
      // A second layout is tried only when the first has more than one page and its last page is
      // under a quarter full.
      if (r.Page > 0 && r.LastFill < 0.25)
      {
        // Both layouts are drawn at the same page positions; whichever one is not kept is erased
        // entity by entity.
        var old = g.Made;
        g.Made = new List<Entity>();
        var r1 = draw(0.88);
        // A tie, or a condensed layout with more pages, keeps the K = 1 layout and erases the
        // condensed one.
        var made = r1.Page < r.Page ? old : g.Made;
        if (r1.Page < r.Page) r = r1;
        foreach (Entity e in made)
        {
          // Each recorded entity is reopened for write and erased unless it is already erased.
          var x = g.Tr.GetObject(e.ObjectId, OpenMode.ForWrite) as Entity;
          if (x != null && !x.IsErased) x.Erase();
        }
      }
      // Switching recording off keeps later drawing with the same Pen out of the list.
      g.Made = null;
      return r;
    }

    /// <summary>
    /// Returns a status message. When no floors are read it returns the reader's message and draws
    /// nothing.
    /// </summary>
    public static string Report(Document doc, Point3d at)
    {
      Database db = doc.Database;
      string msg;
      List<DnFloor> floors = DnCad.ReadFloors(db, out msg);
      if (floors.Count == 0) return msg;
      double scale = DnCmds.Scale(db);
      DnOpt o = DnCmds.Opt;
      int pages;
      using (DocumentLock dl = doc.LockDocument())
      using (Transaction tr = db.TransactionManager.StartTransaction())
      {
        List<string> warn;
        List<DnPanel> pans = DnCmds.Panels(tr, db, floors, out warn);
        // The plumbing result is built once and shared by the water and drainage sections.
        DnPlumbResult R = DnPlumb.Build(floors, o, DnCmds.KeepStacksAll(tr, db, floors));
        // One Pen of kind "TM" serves both reports, so Begin erases both earlier reports together.
        Pen g = Begin(tr, db, "TM", at, scale);
        // The lambda rebuilds the whole electric report for a given spacing factor; Fit may call
        // it twice.
        Flow fe = Fit(g, k =>
        {
          var fl = new Flow(g, "THUYẾT MINH TÍNH TOÁN HỆ THỐNG ĐIỆN", 0, k);
          General(fl, floors, false);
          Electric(fl, floors, pans);
          fl.H1("4. KẾT LUẬN");
          fl.P("Các lộ điện có aptomat In ≥ 1,25·Itt và dây dẫn có dòng cho phép Iz ≥ In; sụt áp lớn nhất tính từ công tơ ≤ 5 %. Mặt bằng chiếu sáng, ổ cắm, điều hòa, sơ đồ nguyên lý và bảng tính phụ tải kèm theo là cơ sở thi công.", true);
          fl.P("Khối lượng vật tư: xem BẢNG THỐNG KÊ VẬT TƯ ĐIỆN NƯỚC — phần A. PHẦN ĐIỆN (dây = tuyến × 1,15 + 2,5 m mỗi thiết bị).", true);
          return fl;
        });
        // This must run after fe is final, because its first page is placed right after the
        // electric report's last page through fe.Page + 1.
        Flow fw = Fit(g, k =>
        {
          var fl = new Flow(g, "THUYẾT MINH TÍNH TOÁN HỆ THỐNG CẤP THOÁT NƯỚC", fe.Page + 1, k);
          General(fl, floors, true);
          // Section numbers 3 and 4 are passed in so water and drainage follow the shared sections
          // 1 and 2.
          Water(fl, floors, R, o, 3);
          Drain(fl, R, 4);
          fl.H1("5. KẾT LUẬN");
          fl.P("Ống cấp nước chọn theo lưu lượng tính toán, vận tốc trong giới hạn; bồn mái, máy bơm đủ nhu cầu dùng nước; ống thoát theo thiết bị và đương lượng thoát. Mặt bằng cấp nước, thoát nước và sơ đồ nguyên lý kèm theo là cơ sở thi công.", true);
          fl.P("Khối lượng vật tư: xem BẢNG THỐNG KÊ VẬT TƯ ĐIỆN NƯỚC — phần B. PHẦN CẤP THOÁT NƯỚC (ống = chiều dài × 1,1 + đoạn đứng).", true);
          return fl;
        });
        // Page is zero-based in each Flow, hence + 2 for the total.
        pages = fe.Page + fw.Page + 2;
        tr.Commit();
      }
      return pages + " trang thuyết minh (điện + cấp thoát nước)";
    }

    /// <summary>
    /// Appends section 3: fixed solution and formula text, then tables computed from the panels.
    /// The wide selection table walks panels main first, then in floor order, and tracks the
    /// largest cumulative drop.
    /// </summary>
    private static void Electric(Flow fl, List<DnFloor> floors, List<DnPanel> pans)
    {
      fl.H1("3. HỆ THỐNG ĐIỆN");
      // With no panels, only a note is written and section 3 ends.
      if (pans.Count == 0) { fl.P("Chưa có bố trí điện trên bản vẽ (chạy DNBT).", false); return; }
      // The main panel is the one flagged Main, or the first panel when none is flagged.
      DnPanel main = pans.FirstOrDefault(p => p.Main) ?? pans[0];

      // ---------- giải pháp cấp điện ----------
      fl.H2("3.1. Giải pháp cấp điện");
      if (main.Three)
        fl.P("Nguồn điện 3 pha 4 dây 380/220 V lấy từ lưới điện hạ áp khu vực qua công tơ 3 pha, cáp "
          + main.Cable + " vào tủ điện tổng " + main.Code + " đặt tại tầng 1 (aptomat tổng "
          + main.Breaker + "). Các lộ của tủ tổng và các tủ điện tầng (1 pha 220 V) chia vào 3 pha "
          + "L1 / L2 / L3 cho cân tải (bảng 3.6). Mỗi tủ chia lộ chiếu sáng, ổ cắm, ổ cắm khu ướt "
          + "(RCBO 30 mA), lộ riêng cho điều hòa, bình nóng lạnh, bếp từ.", true);
      else
        fl.P("Nguồn điện 1 pha 220 V lấy từ lưới điện hạ áp khu vực qua công tơ, cáp " + main.Cable
          + " vào tủ điện tổng " + main.Code + " đặt tại tầng 1; từ tủ tổng cấp tới các tủ điện tầng. "
          + "Mỗi tủ chia lộ chiếu sáng, ổ cắm, ổ cắm khu ướt (RCBO 30 mA), lộ riêng cho điều hòa, "
          + "bình nóng lạnh, bếp từ.", true);
      fl.P("Dây dẫn dùng dây đơn CV (ruột đồng cách điện PVC 450/750 V): mỗi lộ 2 dây pha + trung tính và 1 dây "
        + "tiếp địa (vàng sọc xanh), luồn ống PVC chôn tường, đi trần. Hệ thống nối đất an toàn "
        + "có điện trở R ≤ 4 Ω.", true);
      fl.P("Chiếu sáng theo công năng phòng (đèn âm trần, ốp trần, đèn chống ẩm khu vệ sinh, đèn tường "
        + "ban công); công tắc cạnh cửa phía tay nắm, h = 1,25 m; phòng ngủ có công tắc đảo chiều đầu "
        + "giường. Ổ cắm h = 0,4 m (mặt bếp, bàn 1,1 m; khu ướt dùng ổ chống nước có nắp).", true);

      // ---------- công thức ----------
      fl.H2("3.2. Công thức tính toán");
      fl.P("Công suất tính toán lộ: Ptt = Ks · ΣPđ; ổ cắm tính 300 W/ổ, Ks = max(0,4; 1,2/√n) (n: số ổ); "
        + "chiếu sáng Ks = 1; thiết bị riêng Ks = 1.", true);
      fl.P("Dòng điện tính toán: Itt = Ptt / (U · cosφ), U = 220 V; cosφ: chiếu sáng 0,9, ổ cắm / điều hòa "
        + "0,85, bình nóng lạnh 1, bếp từ 0,95.", true);
      fl.P("Aptomat: In ≥ max(Imin; 1,25 · Itt) (Imin: chiếu sáng 10 A, ổ cắm 20 A, bình nóng lạnh 20 A, "
        + "bếp từ 25 A). Dây dẫn: tiết diện nhỏ nhất có Iz ≥ In (bảng B1), không nhỏ hơn tối thiểu của "
        + "loại lộ (chiếu sáng 1,5 mm²; ổ cắm 4 mm²).", true);
      fl.P("Tủ điện: Ptt tủ = Kđt · ΣPtt lộ (Kđt theo số lộ: ≤ 3 lộ 1; ≤ 5 lộ 0,9; ≤ 9 lộ 0,8; > 9 lộ 0,7; "
        + "tủ tổng cấp ≥ 3 tủ tầng Kđt ≤ 0,65); aptomat tổng In ≥ Itt tủ.", true);
      fl.P("Sụt áp: ΔU% = 2 · L · Itt · ρ / (S · U) · 100 % (mạch 1 pha), ρ = 0,0225 Ω·mm²/m"
        + (main.Three ? "; cáp nguồn 3 pha cân tải: ΔU% = L · Ipha · ρ / (S · 220) · 100 %" : "")
        + "; L lộ nhánh = 1,15 × khoảng cách theo hai phương từ tủ tới thiết bị xa nhất + 3 m; "
        + "tổng sụt áp từ công tơ tới thiết bị xa nhất ≤ 5 %.", true);

      // Keeps the introductory line and the table after it together.
      fl.Need(26);
      fl.P("Dòng điện cho phép Iz của dây đồng cách điện PVC luồn ống trong tường (phương pháp B1, 2 dây mang tải, 30 °C):", false);
      var tb = new List<string[]>();
      // A label column plus the first seven sizes; both rows take seven values so the columns line
      // up.
      tb.Add(new[] { "S (mm²)" }.Concat(DnCalc.Sizes.Take(7).Select(v => DnCalc.S(v))).ToArray());
      tb.Add(new[] { "Iz (A)" }.Concat(DnCalc.Iz.Take(7).Select(v => F1(v))).ToArray());
      fl.Tab(new double[] { 25, 22, 22, 22, 22, 22, 22, 22 }, tb, 5.4, new int[] { 0, 1, 1, 1, 1, 1, 1, 1 });

      // ---------- mật độ chiếu sáng ----------
      fl.H2("3.3. Mật độ công suất chiếu sáng");
      var tbM = new List<string[]> { new[] { "Tầng", "Phòng", "S (m²)", "Số đèn", "P (W)", "W/m²" } };
      foreach (DnPanel p in pans)
      {
        // Panels whose floor code is not in floors are skipped.
        DnFloor f = floors.FirstOrDefault(x => x.Code == p.Floor);
        if (f == null) continue;
        // Selects lighting devices on "L" circuits that have a room name, grouped by room name
        // within the floor.
        foreach (var g in p.Circuits.Where(c => c.Kind == "L").SelectMany(c => c.Devs)
                   .Where(d => d.Grp == 'L' && d.RoomName != "").GroupBy(d => d.RoomName))
        {
          // Area sums every room on that floor with the same name, so rooms sharing a name share
          // one density row.
          double area = f.Rooms.Where(r => r.Name == g.Key).Sum(r => r.Area),
                 pw = g.Sum(d => d.Pw);
          // The density cell stays blank for areas of 0.5 m² or less, so tiny or zero areas give
          // no ratio.
          tbM.Add(new[] { f.Name, g.Key, F1(area), g.Count().ToString(IC), F0(pw),
            area > 0.5 ? F1(pw / area) : "" });
        }
      }
      fl.Tab(new double[] { 22, 62, 20, 18, 26, 22 }, tbM, 5.2, new int[] { 0, 0, 2, 1, 2, 2 });

      // ---------- bảng tính chọn dây ----------
      fl.Wide();
      fl.H2("3.4. Bảng tính chọn aptomat, dây dẫn và kiểm tra sụt áp");
      // DuPct includes the factor 2 of a single-phase loop. Halving it gives the three-phase form
      // L·I·ρ/(S·220) printed in section 3.2.
      double duThem = main.Three ? DuPct(15, main.I, main.S) / 2 : DuPct(15, main.I, main.S);   // cáp từ công tơ tới tủ tổng 15 m
      var tbT = new List<string[]> { new[] {
        "Tủ", "Lộ", "Pha", "Tên phụ tải", "Ptt (W)", "Itt (A)", "Aptomat", "Dây dẫn",
        "Iz (A)", "L (m)", "ΔU lộ %", "ΔU từ công tơ %", "Kết luận" } };
      var bold = new HashSet<int>();
      double maxDu = 0; string maxAt = "";
      // Main panel first, then the others in floor order. A floor code that is not found gets
      // index −1 and sorts ahead of floor 0.
      var panels = pans.OrderBy(p => p.Main ? 0 : 1).ThenBy(p => floors.FindIndex(f => f.Code == p.Floor)).ToList();
      tbT.Add(new[] { main.Code, "", main.Three ? "3P" : "1P", "Cáp nguồn từ công tơ", F0(main.Ptt), F1(main.I),
        main.Breaker, main.Cable, Fz(IzOf(main.S)), "15", F2(duThem), F2(duThem), main.In <= IzOf(main.S) + 1e-6 ? "Đạt" : "Tăng dây" });
      // The bold index is the row just added; Tab enlarges its text.
      bold.Add(tbT.Count - 1);
      foreach (DnPanel p in panels)
      {
        DnFloor f = floors.FirstOrDefault(x => x.Code == p.Floor);
        double du0 = 0;
        if (!p.Main)
        {
          // The main panel's feeder to this floor has the code "F" + floor code.
          DnCircuit feed = main.Circuits.FirstOrDefault(c => c.Kind == "F" && c.Code == "F" + p.Floor);
          // Feeder length is the floor's elevation difference from floors[0] in metres plus 8 m,
          // or 12 m when the floor is unknown. Example: 3300 mm gives 3.3 + 8 = 11.3 m.
          double L = f != null ? Math.Abs(f.Elev - floors[0].Elev) / 1000 + 8 : 12;
          // The drop at this panel is the meter-cable drop plus the feeder drop.
          du0 = duThem + DuPct(L, p.I, p.S);
          tbT.Add(new[] { main.Code, feed != null ? feed.Code : "",
            p.Ph > 0 ? "L" + p.Ph : "",
            "Cấp " + p.Code, F0(p.Ptt), F1(p.I), p.Breaker, p.Cable, Fz(IzOf(p.S)), F1(L), F2(DuPct(L, p.I, p.S)), F2(du0),
            p.In <= IzOf(p.S) + 1e-6 ? "Đạt" : "Tăng dây" });
          bold.Add(tbT.Count - 1);
        }
        else du0 = duThem;
        // Feeder circuits are skipped here; they appear as the "Cấp" rows of the panels they
        // supply.
        foreach (DnCircuit c in p.Circuits.Where(x => x.Kind != "F"))
        {
          // Branch length is 1.15 × the largest |Δx| + |Δy| between d.P and p.P, converted from
          // mm, plus 3 m; it is 0 with no devices. Example: 4000 and 2500 give 6.5 × 1.15 + 3 =
          // 10.475 m.
          double L = (c.Devs.Count > 0 ? 1.15 * c.Devs.Max(d =>
            Math.Abs(d.P.X - p.P.X) + Math.Abs(d.P.Y - p.P.Y)) / 1000 + 3 : 0),
            dl = DuPct(L, c.I, c.S), dt = du0 + dl;
          // The largest cumulative drop and its label feed the sentence after the table.
          if (dt > maxDu) { maxDu = dt; maxAt = p.Code + " / " + c.Code + " " + c.Name; }
          // lộ ghi pha riêng của nó nếu có, không thì pha của tủ
          int cph = c.Ph > 0 ? c.Ph : p.Ph;
          tbT.Add(new[] { p.Code, c.Code, cph > 0 ? "L" + cph : "",
            c.Name, F0(c.Ptt), F1(c.I), c.Breaker, c.Cable, Fz(IzOf(c.S)), F1(L), F2(dl), F2(dt),
            (c.In <= IzOf(c.S) + 1e-6 && dt <= 5 ? "Đạt" : dt > 5 ? "Sụt áp lớn" : "Tăng dây") });
        }
      }
      // The 13 column widths add up to 308, which only fits across both columns (356 wide); hence
      // wide = true.
      fl.Tab(new double[] { 17, 12, 10, 60, 18, 15, 44, 38, 14, 14, 18, 26, 22 }, tbT, 5.2,
        new int[] { 0, 1, 1, 0, 2, 2, 0, 0, 2, 2, 2, 2, 1 }, bold, true);
      // If no branch circuits exist, maxDu stays 0 and maxAt stays empty.
      fl.P("Sụt áp lớn nhất từ công tơ: " + F2(maxDu) + " % (" + maxAt + ") "
        + (maxDu <= 5 ? "≤ 5 % — đạt." : "> 5 % — tăng tiết diện dây lộ / cáp cấp tủ."), true);

      // ---------- tổng hợp tủ ----------
      fl.H2("3.5. Tổng hợp phụ tải các tủ điện");
      var tbH = new List<string[]> { new[] { "Tủ", "Số lộ", "ΣPtt lộ (W)", "Kđt", "Ptt (W)", "Itt (A)",
        "Aptomat tổng", "Dây / cáp vào" } };
      foreach (DnPanel p in panels)
        tbH.Add(new[] { p.Code, p.Circuits.Count.ToString(IC), F0(p.P0),
          F2(p.Kdt), F0(p.Ptt), F1(p.I), p.Breaker, p.Cable });
      fl.Tab(new double[] { 18, 12, 22, 12, 20, 16, 30, 49 }, tbH, 5.4, new int[] { 0, 1, 2, 1, 2, 2, 0, 0 });
      // Totals are shown in kW; the 11 kW advice appears only when the main panel is not
      // three-phase.
      fl.P("Tổng công suất tính toán toàn nhà Ptt = " + F2(main.Ptt / 1000) + " kW, Itt = " + F1(main.I)
        + " A → aptomat tổng " + main.Breaker + ", cáp nguồn " + main.Cable + "."
        + (main.Three ? ""
           : main.Ptt > 11000
             ? " Công suất > 11 kW: nên xin cấp điện 3 pha (ô Nguồn điện trên bảng Điện nước), chia đều phụ tải các tầng / lộ cho 3 pha."
             : " Cấp điện 1 pha là phù hợp."), true);

      if (main.Three)
      {
        // ---------- cân bằng tải pha ----------
        fl.H2("3.6. Cân bằng tải 3 pha");
        fl.P("Lộ 1 pha của tủ tổng (lộ riêng tầng 1, cấp các tủ tầng) xếp từ lớn tới nhỏ, mỗi lộ vào pha đang có tổng công "
          + "suất nhỏ nhất. Dòng pha Ipha = Kđt · ΣPtt pha / (220 · 0,85).", true);
        var tbP = new List<string[]> { new[] { "Pha", "Các lộ / tủ", "ΣPtt (W)", "Kđt · ΣPtt (W)", "Ipha (A)" } };
        // One row for each k: circuits of the main panel with c.Ph == k + 1. Feeders are shown by
        // their name without "Cấp ", other circuits by code.
        for (int k = 0; k < 3; k++)
        {
          var lo = main.Circuits.Where(c => c.Ph == k + 1).ToList();
          tbP.Add(new[] { "L" + (k + 1), string.Join(", ",
            lo.Select(c => c.Kind == "F" ? c.Name.Replace("Cấp ", "") : c.Code)),
            F0(lo.Sum(c => c.Ptt)), F0(main.PhP[k]), F1(main.PhI[k]) });
        }
        fl.Tab(new double[] { 14, 75, 28, 32, 26 }, tbP, 5.4, new int[] { 1, 0, 2, 2, 2 });
        // The unbalance ratio is printed as a percentage; 0.2 is the pass limit.
        fl.P("Độ lệch tải giữa các pha (Imax − Imin) / Imax = " + F0(DnCalc.Unbalance(main) * 100) + " %"
          + (DnCalc.Unbalance(main) <= 0.2 ? " — đạt (≤ 20 %)." : " — lớn, nên đổi pha một số lộ trên sơ đồ khi thi công."), true);
      }
    }

    /// <summary>dòng cho phép Iz tra theo tiết diện S trong DnCalc.Sizes; 0 nếu không có.</summary>
    private static double IzOf(double s) { int i = Array.IndexOf(DnCalc.Sizes, s); return i < 0 ? 0 : DnCalc.Iz[i]; }

    /// <summary>sụt áp mạch 1 pha: ΔU% = 2 · L[m] · I[A] · ρ / (S[mm²] · 220) · 100</summary>
    private static double DuPct(double L, double I, double S) { return S > 0 ? 2 * L * I * Rho / S / 220 * 100 : 0; }


    // ================================================================
    // THUYẾT MINH — HỆ THỐNG CẤP NƯỚC
    // ================================================================
    private static void Water(Flow fl, List<DnFloor> floors, DnPlumbResult R, DnOpt o, int sec)
    {
      // Section sec covers people and daily demand, the tank and pump check, then flow tables per
      // stack segment and per room.
      fl.H1(sec + ". HỆ THỐNG CẤP NƯỚC");
      int n = DnPlumb.People(floors);
      // 150 l per person per day converted to m³, with a peak factor of 1.3. Example: N = 8 gives
      // 1.2 m³ and a peak of 1.56 m³.
      double qd = n * 150.0 / 1000, qmax = qd * 1.3;
      // The heater count printed in the text is the number of HeaterOf entries.
      int heaters = R.HeaterOf.Count;
      // Tank volume converted from litres to m³.
      double head = DnPlumb.PumpHead(floors), tank = o.Tank / 1000.0;

      fl.H2(sec + ".1. Giải pháp cấp nước");
      // Supply stacks are those with Sys "C"; their codes are listed in the text.
      fl.P("Nước sạch từ mạng cấp nước khu vực qua đồng hồ vào bể ngầm, máy bơm đưa lên bồn inox trên mái; từ bồn mái cấp tự chảy xuống các tầng theo các trục cấp ("
        + string.Join(", ", R.Stacks.Where(s => s.Sys == "C").Select(s => s.Code)) + "), mỗi nhánh vào phòng có van khóa. "
        + "Nước nóng: bình nóng lạnh cục bộ tại các phòng vệ sinh có sen / bồn tắm (" + heaters + " bình 30 L, 2,5 kW).", true);
      fl.P("Ống cấp nước PPR: nước lạnh PN10, nước nóng PN20; ống nhánh vào thiết bị Ø20.", true);
      fl.H2(sec + ".2. Nhu cầu dùng nước, bồn mái, máy bơm");
      fl.P("Số người tính toán N = 2 người/phòng ngủ = " + n + " người; tiêu chuẩn dùng nước q = " + F0(150) + " l/người.ngày đêm.", true);
      fl.P("Lượng nước ngày trung bình Qngđ = N · q = " + F2(qd) + " m³/ngđ; ngày dùng nhiều nhất Qngđ.max = Kng · Qngđ = "
        + F1(1.3) + " × " + F2(qd) + " = " + F2(qmax) + " m³/ngđ.", true);
      // Half the peak day, rounded up to 0.1 m³: 0.5 × 1.56 = 0.78 becomes 0.8.
      double vM = Math.Ceiling(0.5 * qmax * 10) / 10;
      // The 1e-6 tolerance stops an exactly matching tank from failing through rounding.
      fl.P("Bồn mái (bơm tự động theo phao, ~2 lần/ngày): V ≥ 0,5 · Qngđ.max = " + F2(vM) + " m³ → chọn bồn inox "
        + o.Tank + " L" + (tank + 1e-6 >= vM ? " (đạt)." : " — CHƯA ĐỦ, tăng dung tích bồn (ô Bồn nước mái trên bảng Điện nước)."), true);
      fl.P("Máy bơm: Qb ≥ Vbồn / 1 h = " + F1(tank) + " m³/h; cột áp Hb = 1,2 · Hhh + Htd = "
        + F0(head) + " m (Hhh: từ đáy bể ngầm tới miệng xả bồn mái; 20 % tổn thất; áp lực tự do 2 m).", true);

      fl.H2(sec + ".3. Lưu lượng tính toán, chọn đường kính ống");
      fl.P("Lưu lượng tính toán theo đương lượng (TCVN 4513:1988, nhà ở): q = 0,2 · a · √N + K · N (l/s), a = 2,15, K = 0,002; không lớn hơn tổng "
        + "lưu lượng các thiết bị. Vận tốc v ≤ 1,5 m/s trên trục, ≤ 2 m/s trên nhánh.", true);
      var tbF = new List<string[]> { new[] { "Thiết bị", "Đương lượng N", "Số lượng", "Cấp nóng" } };
      // Only fixtures with a positive Fu are listed, one row per fixture name; Fu and the hot flag
      // come from the group's first member.
      foreach (var g in R.Fix.Where(x => x.Spec.Fu > 0).GroupBy(x => x.Spec.Name))
        tbF.Add(new[] { g.Key, F2(g.First().Spec.Fu), g.Count().ToString(IC), g.First().Spec.Hot ? "có" : "" });
      fl.Tab(new double[] { 60, 32, 30, 30 }, tbF, 5.2, new int[] { 0, 2, 1, 1 });

      var tbQ = new List<string[]> { new[] { "Trục", "Đoạn tới tầng", "ΣN", "q (l/s)", "Ống PPR", "v (m/s)" } };
      // Each supply stack is listed from its top floor Z1 down to Z0.
      foreach (DnStack s in R.Stacks.Where(s => s.Sys == "C").OrderBy(s => s.Code))
        for (int z = s.Z1; z >= s.Z0; z--)
        {
          // The segment reaching floor z carries every fixture on this stack at floor z or lower.
          double sum = R.Fix.Where(x => x.Supply == s.Code && x.Floor <= z).Sum(x => x.Spec.Fu);
          // Floors with no load at or below them on this stack are skipped.
          if (sum <= 0) continue;
          double q = DnPlumb.Q(sum);
          // A missing entry leaves d = 0, so the pipe and velocity cells stay blank.
          s.D.TryGetValue(z, out double d);
          tbQ.Add(new[] { s.Code, floors[z].Name, F2(sum), Fv(q, 3),
            d > 0 ? "Ø" + F0(d) : "", d > 0 ? F2(DnPlumb.Velocity(q, d)) : "" });
        }
      fl.Tab(new double[] { 18, 40, 22, 24, 28, 24 }, tbQ, 5.2, new int[] { 1, 0, 2, 2, 1, 2 });

      var tbL = new List<string[]> { new[] { "Tầng", "Phòng", "Thiết bị", "ΣN", "q (l/s)", "Ống", "v (m/s)" } };
      // Fixtures that have a supply stack, grouped per room with a "floor:room" key and ordered by
      // floor.
      foreach (var g in R.Fix.Where(x => x.Spec.Fu > 0 && x.Supply != "").GroupBy(x => x.Floor + ":" + x.Room).OrderBy(g => g.First().Floor))
      {
        DnFix w = g.First();
        // The branch size comes from DnPlumb.Ppr on the room's summed Fu, not from the stack data.
        double sum = g.Sum(x => x.Spec.Fu), q = DnPlumb.Q(sum), d = DnPlumb.Ppr(sum, 2, 25);
        tbL.Add(new[] { floors[w.Floor].Name, floors[w.Floor].Rooms[w.Room].Name, FixList(g), F2(sum), Fv(q, 3), "Ø" + F0(d), F2(DnPlumb.Velocity(q, d)) });
      }
      fl.Tab(new double[] { 18, 26, 58, 16, 18, 16, 18 }, tbL, 5.2, new int[] { 0, 0, 0, 2, 2, 1, 2 });
    }

    // ---------------- thoát nước ----------------
    private static void Drain(Flow fl, DnPlumbResult R, int n)
    {
      // Section n: fixed solution text, then a branch table per fixture type and a stack table,
      // both from R.
      fl.H1(n + ". HỆ THỐNG THOÁT NƯỚC");
      fl.H2(n + ".1. Giải pháp thoát nước");
      fl.P("Thoát nước xí (TX) riêng xuống bể tự hoại 3 ngăn; thoát nước rửa (TR: lavabo, sen tắm, phễu "
        + "thu, chậu rửa, máy giặt) xuống hố ga; ống thông hơi (TH) nối các trục thoát, vượt mái ≥ 0,6 m "
        + "có chụp; thoát nước mưa (TM) từ mái, ban công, sân thượng xuống hố ga thoát nước mưa.", true);
      fl.P("Ống thoát dùng uPVC; ống nhánh nằm ngang có độ dốc i theo đường kính: Ø ≤ 60: 3 %; Ø ≤ 90: "
        + "2,5 %; Ø110: 2 %; nối ống bằng chếch 45° và tê xiên, có cửa thăm / ống kiểm tra ở chân trục.", true);
      fl.H2(n + ".2. Đường kính ống nhánh theo thiết bị");
      var tbF = new List<string[]> { new[] { "Thiết bị", "Hệ thoát", "Ø nhánh (mm)", "Độ dốc i", "Đương lượng thoát", "Số lượng" } };
      // Covers fixtures whose Drain is not a space; 'X' is shown as "Thoát xí" and any other value
      // as "Thoát rửa".
      foreach (var g in R.Fix.Where(x => x.Spec.Drain != ' ').GroupBy(x => x.Spec.Name))
      {
        DnFixSpec s = g.First().Spec;
        tbF.Add(new[] { g.Key, s.Drain == 'X' ? "Thoát xí" : "Thoát rửa", F0(s.Dd),
          DnPlumb.Pct(DnPlumb.Slope(s.Dd)), F0(s.Dfu), g.Count().ToString(IC) });
      }
      fl.Tab(new double[] { 40, 24, 26, 20, 34, 24 }, tbF, 5.2, new int[] { 0, 0, 1, 1, 1, 1 });
      fl.H2(n + ".3. Trục đứng");
      var tbS = new List<string[]> { new[] { "Trục", "Hệ", "Từ – tới tầng", "Số TB", "ΣĐL thoát", "Ø trục (mm)" } };
      // Non-supply stacks are ordered X, R, H, then the rest, and by code within each system.
      foreach (DnStack s in R.Stacks.Where(s => s.Sys != "C").OrderBy(s => s.Sys == "X" ? 0 : s.Sys == "R" ? 1 : s.Sys == "H" ? 2 : 3).ThenBy(s => s.Code))
      {
        // Fixtures are counted per stack by code; a stack with none shows a blank count and sum.
        var fx = R.Fix.Where(x => x.Stack == s.Code).ToList();
        tbS.Add(new[] { s.Code, s.Sys == "X" ? "Thoát xí" : s.Sys == "R" ? "Thoát rửa" : s.Sys == "H" ? "Thông hơi" : "Thoát mưa",
          R.Floors[s.Z0].Name + " – " + R.Floors[s.Z1].Name, fx.Count > 0 ? fx.Count.ToString(IC) : "",
          fx.Count > 0 ? F0(fx.Sum(x => x.Spec.Dfu)) : "", F0(s.Dmax) });
      }
      fl.Tab(new double[] { 16, 26, 44, 18, 26, 26 }, tbS, 5.2, new int[] { 1, 0, 0, 1, 1, 1 });
      fl.P("Trục thoát xí Ø110 (≥ đường kính ống nhánh xí); trục thoát rửa Ø90, tổng đương lượng thoát > 16 dùng Ø110; trục thông hơi Ø76 "
        + "(nhà > 4 tầng Ø90); thoát mưa Ø90.", true);
    }

    /// <summary>Gom danh sách thiết bị theo tên (VD "2 lavabo, xí bệt"), tên viết thường.</summary>
    private static string FixList(IEnumerable<DnFix> fx)
    {
      // Groups keep first-appearance order; a count prefix is added only when a name repeats.
      var seg = fx.GroupBy(x => x.Spec.Name).Select(gq =>
        (gq.Count() > 1 ? gq.Count() + " " : "") + gq.Key.ToLowerInvariant());
      return string.Join(", ", seg);
    }

    // ================================================================
    // ĐỊNH DẠNG SỐ
    // ================================================================

    private static string F0(double v) { return v.ToString("#,0", CultureInfo.GetCultureInfo("vi-VN")); }
    /// <summary>
    /// Example: 3.14159 gives "3,1".
    /// </summary>
    private static string F1(double v) { return v.ToString("0.0", IC).Replace('.', ','); }
    /// <summary>
    /// Example: 3.14159 gives "3,14". The comma swap relies on the invariant format always
    /// producing '.'.
    /// </summary>
    private static string F2(double v) { return v.ToString("0.00", IC).Replace('.', ','); }

    /// <summary>Định dạng số với d chữ số thập phân (0…3), dấu phẩy thập phân.</summary>
    private static string Fv(double v, int d) { return d == 0 ? F0(v) : v.ToString(d == 1 ? "0.0" : d == 2 ? "0.00" : "0.000", IC).Replace('.', ','); }
    /// <summary>số nguyên → không phần lẻ, ngược lại một chữ số thập phân.</summary>
    private static string Fz(double v) { return Math.Abs(v - Math.Round(v)) < 1e-6 ? Fv(v, 0) : Fv(v, 1); }

    // ================================================================
    // 1. QUY MÔ, 2. CĂN CỨ DÙNG CHUNG
    // ================================================================
    private static void General(Flow fl, List<DnFloor> floors, bool water)
    {
      // Totals cover every labelled room; bedrooms are Kind "PN" and washrooms "WC".
      double area = floors.Sum(f => f.Rooms.Sum(r => r.Area));
      int bed = floors.Sum(f => f.Rooms.Count(r => r.Kind == "PN"));
      int wc = floors.Sum(f => f.Rooms.Count(r => r.Kind == "WC"));
      fl.H1("1. QUY MÔ CÔNG TRÌNH");
      fl.P("Nhà ở " + floors.Count + " tầng (" + string.Join(", ", floors.Select(f => f.Name))
        + "); tổng diện tích sàn sử dụng (theo nhãn phòng) " + F1(area) + " m²; " + bed + " phòng ngủ, " + wc + " phòng vệ sinh.");
      var tb = new List<string[]> { new[] { "Tầng", "Cao độ sàn", "Cao tầng", "Số phòng", "Diện tích (m²)", "Phòng chính" } };
      foreach (DnFloor f in floors)
        tb.Add(new[] { f.Name, Dwg.FmtElev(f.Elev / 1000), F2(f.H / 1000) + " m", f.Rooms.Count.ToString(IC),
          F1(f.Rooms.Sum(r => r.Area)), string.Join(", ", f.Rooms.Where(r => r.Kind != "HALL").Select(r => r.Name).Distinct().Take(4)) });
      fl.Tab(new double[] { 20, 22, 18, 14, 22, 83 }, tb, 5.4, new int[] { 0, 1, 1, 1, 2, 0 });
      fl.H1("2. CĂN CỨ THIẾT KẾ");
      // water selects the reference list for the plumbing report; otherwise the electrical list is
      // used.
      string[] cc = water ? new[] {
          "TCVN 4513:1988 — Cấp nước bên trong — Tiêu chuẩn thiết kế.",
          "TCVN 4474:1987 — Thoát nước bên trong — Tiêu chuẩn thiết kế.",
          "Hồ sơ kiến trúc: mặt bằng các tầng, bố trí thiết bị vệ sinh, bếp, giặt." }
        : new[] {
          "QCVN 12:2014/BXD — Quy chuẩn kỹ thuật quốc gia về hệ thống điện của nhà ở và nhà công cộng.",
          "TCVN 9206:2012 — Đặt thiết bị điện trong nhà ở và công trình công cộng — Tiêu chuẩn thiết kế.",
          "TCVN 9207:2012 — Đặt đường dẫn điện trong nhà ở và công trình công cộng — Tiêu chuẩn thiết kế.",
          "TCVN 7447 (IEC 60364) — Hệ thống lắp đặt điện hạ áp; dòng điện cho phép của dây dẫn theo phương pháp lắp đặt B1 (dây luồn ống trong tường).",
          "Hồ sơ kiến trúc: mặt bằng các tầng, bố trí nội thất." };
      foreach (string s in cc) fl.P(s, true);
    }

    // ================================================================
    // SƠ ĐỒ NGUYÊN LÝ
    // ================================================================

    /// <summary>chuẩn bị lớp, xoá sơ đồ cùng loại đã vẽ trước đó và tạo bút vẽ tại <paramref name="at"/>.</summary>
    private static Pen Begin(Transaction tr, Database db, string kind, Point3d at, double S)
    {
      // Prepare runs first. EraseWhere then removes only entities tagged "SODO" with this same
      // kind, so each output type replaces its own previous run and leaves the other types alone.
      DnCad.Prepare(tr, db);
      DnCad.EraseWhere(tr, db, a => a[0] == "SODO" && a.Length > 1 && a[1] == kind);
      return new Pen { Tr = tr, Db = db, S = S, Kind = kind, O = new DnPt(at.X, at.Y) };
    }

    public static string ElecDiagram(Document doc, Point3d at)
    {
      Database db = doc.Database;
      string msg;
      List<DnFloor> floors = DnCad.ReadFloors(db, out msg);
      if (floors.Count == 0) return msg;
      double scale = DnCmds.Scale(db);
      List<DnPanel> pans;
      List<string> warn;
      using (DocumentLock dl = doc.LockDocument())
      using (Transaction tr = db.TransactionManager.StartTransaction())
      {
        pans = DnCmds.Panels(tr, db, floors, out warn);
        // The transaction is committed and the method returns before Begin, so an earlier diagram
        // is left in place.
        if (pans.Count == 0)
        {
          tr.Commit();
          return "Chưa có bố trí điện (chạy DNBT trước).";
        }
        Pen pen = Begin(tr, db, "DIEN", at, scale);
        // Same order as the report tables: main panel first, then floor order.
        var list = pans.OrderBy(p => p.Main ? 0 : 1).ThenBy(p => floors.FindIndex(f => f.Code == p.Floor)).ToList();
        double x = 0, maxH = 0;
        // Panels are drawn three per group, and each group is titled with its panel codes.
        for (int i = 0; i < list.Count; i += 3)
        {
          var grp = list.Skip(i).Take(3).ToList();
          pen.T("SƠ ĐỒ NGUYÊN LÝ CẤP ĐIỆN" + (i > 0 ? " (TIẾP)" : "") + " — " + string.Join(", ", grp.Select(p => p.Code)),
            x, 12, 5, 0, 0, "DN-CHU");
          foreach (DnPanel p in grp)
          {
            double h = PanelDiagram(pen, p, x, 0, floors);
            maxH = Math.Max(maxH, h);
            // Each panel takes 126: PanelW 120 plus 6 spacing. Each group adds a further 54.
            x += 126;
          }
          x += 54;
        }
        // The load table starts 40 below the tallest panel frame.
        double ty = -maxH - 40;
        // The 13 widths add up to 276, so Chunks places each later part 276 + 60 to the right.
        double[] w = { 10, 20, 12, 9, 62, 12, 18, 10, 18, 11, 14, 36, 44 };
        var rows = new List<string[]> { new[] { "STT", "Tủ", "Lộ", "Pha", "Tên phụ tải", "Số TB", "P (W)", "Ks", "Ptt (W)", "cosφ", "Itt (A)", "Aptomat", "Dây dẫn" } };
        var bold = new HashSet<int>();
        int stt = 0;
        foreach (DnPanel p in list)
        {
          foreach (DnCircuit c in p.Circuits)
            rows.Add(new[] { (++stt).ToString(IC), p.Code, c.Code, Pha(c.Ph > 0 ? c.Ph : p.Ph), c.Name,
              c.Kind == "F" ? "" : c.Points.ToString(IC), F0(c.P), F2(c.Ks), F0(c.Ptt), F2(c.Cos), F1(c.I), c.Breaker, c.Cable });
          // Records the index the total row is about to take, before it is added.
          bold.Add(rows.Count);
          rows.Add(new[] { "", p.Code, "", p.Three ? "3P" : Pha(p.Ph), "TỔNG " + p.Code + " (Kđt = " + F2(p.Kdt) + ")", "",
            F0(p.P0), F2(p.Kdt), F0(p.Ptt), "0,85", F1(p.I), p.Breaker, p.Cable });
          // Three-phase panels add three more bold rows, one for each k.
          if (p.Three)
            for (int k = 0; k < 3; k++)
            {
              bold.Add(rows.Count);
              rows.Add(new[] { "", p.Code, "", Pha(k + 1), "Pha L" + (k + 1) + " (Kđt · ΣPtt các lộ của pha)", "", "", "",
                F0(p.PhP[k]), "0,85", F1(p.PhI[k]), "", "" });
            }
        }
        // Each part may be 203 high; the tail of 17 leaves room under the last part for the notes
        // written 6, 10 and 14 below it.
        var loc = pen.Chunks(0, ty, "BẢNG TÍNH PHỤ TẢI", w, rows, 6,
          new[] { 1, 1, 1, 1, 0, 1, 2, 1, 2, 1, 2, 0, 0 }, bold, 203, 60, 17);
        // The notes start at the left x and bottom y of the last part.
        double nx = loc[loc.Count - 1][0], ny = loc[loc.Count - 1][3];
        pen.T("Ghi chú: Itt = Ptt / (220·cosφ); aptomat ≥ 1,25·Itt; dây CV = dây đơn ruột đồng cách điện PVC (Cu/PVC 450/750 V), 2 dây pha + trung tính, E dây tiếp địa (vàng sọc xanh), luồn ống chôn tường theo TCVN 9207:2012 (dòng cho phép phương pháp B1); dây ổ cắm ≥ "
          + DnCalc.S(DnCmds.Opt.SocketWire) + " mm²;", nx, ny - 6, 2.2, 0, 0, "DN-CHU");
        pen.T("lộ ổ cắm khu ướt, bình nóng lạnh dùng RCBO 30 mA; ổ cắm 300 W/ổ, hệ số Ks theo số ổ; điều hòa theo diện tích phòng.",
          nx, ny - 10, 2.2, 0, 0, "DN-CHU");
        // If no panel is flagged Main, main is null and neither extra note is written.
        DnPanel main = list.FirstOrDefault(p => p.Main);
        if (main != null && main.Three)
          pen.T("Nguồn 3 pha 4 dây 380/220 V: các lộ của tủ tổng và các tủ tầng (1 pha) chia vào L1 / L2 / L3 cho cân tải; dòng pha lớn nhất "
            + F1(main.I) + " A, độ lệch tải giữa các pha " + F0(DnCalc.Unbalance(main) * 100) + " %.", nx, ny - 14, 2.2, 0, 0, "DN-CHU");
        else if (main != null && main.Ptt > 11000)
          pen.T("Tổng công suất tính toán " + F1(main.Ptt / 1000) + " kW > 11 kW: nên xin cấp điện 3 pha (chia đều phụ tải các tầng / lộ cho 3 pha) — sơ đồ trên tính 1 pha.",
            nx, ny - 14, 2.2, 0, 0, "DN-CHU");
        tr.Commit();
      }
      // The summary falls back to the first panel's Ptt; warnings from reading the panels are
      // appended, one per line.
      return pans.Count + " tủ, " + pans.Sum(p => p.Circuits.Count) + " lộ; tổng Ptt tủ tổng "
        + F1((pans.FirstOrDefault(p => p.Main) ?? pans[0]).Ptt / 1000) + " kW"
        + (warn.Count > 0 ? "\n" + string.Join("\n", warn) : "");
    }

    /// <summary>sơ đồ một tủ điện tại (x0, y0); trả về chiều cao khung.</summary>
    private static double PanelDiagram(Pen g, DnPanel p, double x0, double y0, List<DnFloor> floors)
    {
      // The bus runs 22 right of the frame's left edge.
      double bx = x0 + 22;
      int n = p.Circuits.Count;
      g.T("TỦ ĐIỆN " + p.Code + (p.Three ? " — 3 PHA" : p.Ph > 0 ? " — PHA L" + p.Ph : ""), x0, y0 + 2, 2.8, 0, 0, "DN-CHU");
      g.T("Ptt = " + F1(p.Ptt / 1000) + " kW; " + (p.Three ? "Ipha = " + string.Join(" / ", p.PhI.Select(v => F1(v))) + " A (L1 / L2 / L3)" : "Itt = " + F1(p.I) + " A"),
        x0, y0 - 3, 2.2, 0, 0, "DN-CHU");
      // The bus starts 30 below y0. Above it are the incoming line (y0 − 8 down to busTop + 12)
      // and the main breaker box (busTop + 4 to busTop + 12).
      double busTop = y0 - 30;
      g.L(bx, y0 - 8, bx, busTop + 12, "DN-SODO-DAM");
      g.T(p.Main ? (p.Three ? "Từ công tơ EVN 3 pha 380/220 V" : "Từ công tơ EVN 1 pha 220 V") : "Từ TĐT" + (p.Ph > 0 ? " (pha L" + p.Ph + ")" : ""),
        bx + 3, y0 - 9, 2.2, 0, 0, "DN-CHU");
      g.T(p.Cable, bx + 3, y0 - 13, 2, 0, 0, "DN-CHU");
      // aptomat tổng
      g.Rect(bx - 2, busTop + 4, bx + 2, busTop + 12, "DN-SODO");
      g.L(bx - 2, busTop + 5.5, bx + 2, busTop + 10.5, "DN-SODO");
      g.T(p.Breaker, bx + 4, busTop + 8, 2.2, 0, 0, "DN-CHU");
      g.L(bx, busTop + 4, bx, busTop, "DN-SODO-DAM");
      // The bus is 10 per circuit long (at least one circuit) minus 4. Example with n = 3: busTop
      // = y0 − 30, circuits at y0 − 32, − 42 and − 52, busBot = y0 − 56.
      double busBot = busTop - Math.Max(1, n) * 10 + 4;
      g.L(bx, busTop, bx, busBot, "DN-SODO-DAM");
      for (int i = 0; i < n; i++)
      {
        DnCircuit c = p.Circuits[i];
        double y = busTop - 2 - i * 10;
        // Breaker text beginning "RCBO" selects the circle variant, and the branch line then
        // resumes past the circle.
        bool rcd = c.Breaker.StartsWith("RCBO");
        g.L(bx, y, bx + 10, y, "DN-SODO");
        g.Mcb(bx + 10, y, rcd);
        // The branch ends 10 before the frame's right edge, where the circuit code is written.
        g.L(bx + (rcd ? 21.2 : 18), y, x0 + PanelW - 10, y, "DN-SODO");
        g.T(c.Breaker, bx + 14, y + 3.4, 1.9, 1, 0, "DN-CHU");
        g.T(c.Cable, bx + 27, y + 1.6, 1.9, 0, 0, "DN-CHU");
        g.T(c.Code, x0 + PanelW - 8, y, 2.2, 0, 0, "DN-CHU");
        // This second label is written only when c.Ph > 0.
        if (c.Ph > 0) g.T("pha L" + c.Ph, x0 + PanelW - 8, y - 2.8, 1.7, 0, 0, "DN-CHU");
        // Feeder circuits show only their name; other circuits also show their value in W.
        g.T(c.Name + (c.Kind == "F" ? "" : " - " + F0(c.P) + " W"), bx + 27, y - 2.3, 1.9, 0, 0, "DN-CHU");
      }
      // tiếp địa
      g.L(bx, busBot, bx, busBot - 6, "DN-SODO");
      g.L(bx - 3, busBot - 6, bx + 3, busBot - 6, "DN-SODO");
      g.L(bx - 2, busBot - 7, bx + 2, busBot - 7, "DN-SODO");
      g.L(bx - 1, busBot - 8, bx + 1, busBot - 8, "DN-SODO");
      g.T("Tiếp địa R ≤ 4Ω", bx + 4, busBot - 7, 2, 0, 0, "DN-CHU");
      // The frame runs from 12 below the bus end to 6 above y0.
      g.Rect(x0, busBot - 12, x0 + PanelW, y0 + 6, "DN-BANG");
      // Height is 44 + 10·max(1, n), which is 74 in the three-circuit example.
      return y0 + 6 - (busBot - 12);
    }

    public static string WaterDiagram(Document doc, Point3d at)
    {
      Database db = doc.Database;
      string msg;
      List<DnFloor> floors = DnCad.ReadFloors(db, out msg);
      if (floors.Count == 0) return msg;
      double scale = DnCmds.Scale(db);
      DnOpt o = DnCmds.Opt;
      DnPlumbResult R;
      using (DocumentLock dl = doc.LockDocument())
      using (Transaction tr = db.TransactionManager.StartTransaction())
      {
        // The plumbing result is built with the same call as in Report.
        R = DnPlumb.Build(floors, o, DnCmds.KeepStacksAll(tr, db, floors));
        Pen pen = Begin(tr, db, "NUOC", at, scale);
        // The spacing is at most 32 and shrinks as floors are added. Example: 5 floors give 140 /
        // 6 ≈ 23.3, while 3 floors give 35, capped at 32. It must be set before WaterSupply and
        // WaterDrain, which both read it through Lv.
        Hs = Math.Min(32, 140.0 / (floors.Count + 1));
        int nc = R.Stacks.Count(s => s.Sys == "C");
        WaterSupply(pen, R, o, 0, 0);
        // The drainage diagram starts right of the supply diagram: the supply width (60 + 70 per
        // supply stack) plus 60, but never before x = 260.
        WaterDrain(pen, R, Math.Max(260, 60 + Math.Max(1, nc) * 70 + 60), 0);
        tr.Commit();
      }
      // The fixture count leaves out fixtures of Type "PHEU".
      return R.Stacks.Count + " trục; " + R.Fix.Count(x => x.Type != "PHEU") + " thiết bị dùng nước";
    }

    /// <summary>
    /// Values ≤ 0 give an empty cell; 2 gives "L2".
    /// </summary>
    private static string Pha(int k) { return k <= 0 ? "" : "L" + k; }

    /// <summary>cao độ sàn tầng z trên sơ đồ (tầng trên cùng ở −Hs).</summary>
    private static double Lv(DnPlumbResult R, int z)
    {
      // Example with 3 floors and Hs 32: z = 2 is at −32, z = 1 at −64 and z = 0 at −96, so the
      // roof line Lv(top) + Hs lands at 0.
      int top = R.Floors.Count - 1;
      return -(top - z) * Hs - Hs;
    }

    private static void Levels(Pen g, DnPlumbResult R, double x0, double w, string roof)
    {
      // Draws one level line of width w per floor, with the floor name above and its elevation
      // below, then a roof line labelled roof.
      int top = R.Floors.Count - 1;
      for (int z = 0; z <= top; z++)
      {
        double y = Lv(R, z);
        DnFloor f = R.Floors[z];
        g.Pl(new List<double[]> { new[] { x0, y }, new[] { x0 + w, y } }, "DN-BANG", 0.3);
        g.T(f.Name.ToUpper(CultureInfo.GetCultureInfo("vi-VN")), x0, y + 2.5, 2.4, 0, 0, "DN-CHU");
        g.T(Dwg.FmtElev(f.Elev / 1000), x0, y - 2.5, 2, 0, 0, "DN-CHU");
      }
      double ry = Lv(R, top) + Hs;
      g.Pl(new List<double[]> { new[] { x0, ry }, new[] { x0 + w, ry } }, "DN-BANG", 0.3);
      g.T(roof, x0, ry + 2.5, 2.4, 0, 0, "DN-CHU");
      // The roof elevation is the top floor's Elev plus its H, divided by 1000 before formatting.
      g.T(Dwg.FmtElev((R.Floors[top].Elev + R.Floors[top].H) / 1000), x0, ry - 2.5, 2, 0, 0, "DN-CHU");
    }

    private static void WaterSupply(Pen g, DnPlumbResult R, DnOpt o, double x0, double y0)
    {
      // Draws the tank, the pump and one column per supply stack at 70 spacing; w uses the same
      // formula WaterDiagram uses to offset the drainage diagram.
      int top = R.Floors.Count - 1;
      var stacks = R.Stacks.Where(s => s.Sys == "C").OrderBy(s => s.Code).ToList();
      double w = 60 + Math.Max(1, stacks.Count) * 70;
      g.T("SƠ ĐỒ NGUYÊN LÝ CẤP NƯỚC", x0, y0 + 26, 5, 0, 0, "DN-CHU");
      Levels(g, R, x0, w, "MÁI");
      double roof = Lv(R, top) + Hs;
      double tx = x0 + 30;
      // Tank box centred 30 right of x0, from 4 to 14 above the roof line.
      g.Rect(tx - 14, roof + 4, tx + 14, roof + 14, "DN-SODO-DAM");
      g.T("BỒN INOX " + o.Tank + " L", tx, roof + 9, 2.2, 1, 0, "DN-CHU");
      double px = x0 + 18;
      // The pump riser runs at x0 + 18 from 14 below the lowest floor up to the tank's mid height,
      // then across into the tank.
      g.L(px, Lv(R, 0) - 14, px, roof + 9, "DN-N-LANH");
      g.L(px, roof + 9, tx - 14, roof + 9, "DN-N-LANH");
      g.T("Ống bơm lên bồn PPR Ø32", px + 6, Lv(R, 0) - 17, 2, 0, 0, "DN-CHU");
      g.Rect(px - 4, Lv(R, 0) - 22, px + 4, Lv(R, 0) - 14, "DN-SODO");
      g.T("BƠM", px, Lv(R, 0) - 18, 1.8, 1, 0, "DN-CHU");
      g.T("Từ bể ngầm / đồng hồ nước", px - 6, Lv(R, 0) - 26, 2, 0, 0, "DN-CHU");
      for (int k = 0; k < stacks.Count; k++)
      {
        DnStack s = stacks[k];
        // Stack column position; its feed leaves the tank's right side at roof + 6.
        double sx = x0 + 60 + k * 70;
        g.L(tx + 14, roof + 6, sx, roof + 6, "DN-N-LANH");
        // The stack runs down to 4 above its lowest floor Z0.
        g.L(sx, roof + 6, sx, Lv(R, s.Z0) + 4, "DN-N-LANH");
        g.Sym("VAN", sx, roof + 2, 1, Math.PI / 2, "DN-N-THIETBI");
        g.T(s.Code, sx, roof + 9, 2.4, 1, 0, "DN-CHU");
        for (int z = s.Z0; z <= s.Z1; z++)
        {
          double fy = Lv(R, z) + 4;
          double d;
          // A missing entry leaves d at 0, so the label reads "Ø0".
          s.D.TryGetValue(z, out d);
          // The diameter label sits halfway up the floor gap, right-aligned just left of the
          // stack.
          g.T("Ø" + d.ToString("0", IC), sx - 1.5, fy + Hs / 2, 2, 2, 0, "DN-CHU");
          var fx = R.Fix.Where(x => x.Floor == z && x.Supply == s.Code).ToList();
          // A floor with no fixtures on this stack gets only the diameter label, no branch.
          if (fx.Count == 0) continue;
          g.L(sx, fy, sx + 22, fy, "DN-N-LANH");
          g.Sym("VAN", sx + 7, fy, 1, 0, "DN-N-THIETBI");
          double sum = fx.Sum(x => x.Spec.Fu);
          // The branch size uses the same Ppr call on the summed Fu as the report's room table.
          g.T("Ø" + DnPlumb.Ppr(sum, 2, 25).ToString("0", IC), sx + 14, fy + 2.2, 1.9, 1, 0, "DN-CHU");
          // One text line per room, stacked 3.2 apart upwards from the branch.
          foreach (var r in fx.GroupBy(x => x.Room).Select((gq, i) => new { gq, i }))
          {
            DnRoom room = R.Floors[z].Rooms[r.gq.Key];
            g.T(room.Name + ": " + FixList(r.gq) + (r.gq.Any(x => x.Hot) ? " (+ nóng từ BNL)" : ""),
              sx + 24, fy + r.i * 3.2, 1.9, 0, 0, "DN-CHU");
          }
        }
      }
      g.T("Ống PPR PN10 (nước lạnh), PN20 (nước nóng); nhánh vào thiết bị Ø20; q = 0,2·a·√N + K·N (TCVN 4513:1988, a = 2,15, K = 0,002), v ≤ 1,5 m/s trục, ≤ 2 m/s nhánh.",
        x0, Lv(R, 0) - 34, 2, 0, 0, "DN-CHU");
    }

    private static void WaterDrain(Pen g, DnPlumbResult R, double x0, double y0)
    {
      int top = R.Floors.Count - 1;
      // Ordered by Col, then X, R, H and the rest.
      var stacks = R.Stacks.Where(s => s.Sys != "C").OrderBy(s => s.Col)
        .ThenBy(s => s.Sys == "X" ? 0 : s.Sys == "R" ? 1 : s.Sys == "H" ? 2 : 3).ToList();
      // Spacing shrinks so that all stacks fit in about 320 units, with at most 46 each. Example:
      // 10 stacks give 32.
      double step = Math.Min(46, 320.0 / Math.Max(1, stacks.Count));
      double w = 40 + Math.Max(1, stacks.Count) * step;
      g.T("SƠ ĐỒ NGUYÊN LÝ THOÁT NƯỚC", x0, y0 + 26, 5, 0, 0, "DN-CHU");
      Levels(g, R, x0, w, "MÁI");
      double roof = Lv(R, top) + Hs;
      for (int k = 0; k < stacks.Count; k++)
      {
        DnStack s = stacks[k];
        double sx = x0 + 34 + k * step;
        string ly = s.Sys == "X" ? "DN-N-XI" : s.Sys == "M" ? "DN-N-MUA" : s.Sys == "H" ? "DN-N-TRUC" : "DN-N-RUA";
        // Vent stacks run from 10 above the roof down to 6 above their lowest floor. Other stacks
        // run from 6 above their top floor down to 12 below the ground floor, where they end in a
        // box.
        double yTop = s.Sys == "H" ? roof + 10 : Lv(R, s.Z1) + 6;
        double yBot = s.Sys == "H" ? Lv(R, s.Z0) + 6 : Lv(R, 0) - 12;
        // The DN-N-XI layer passes 0 for the line argument; all other layers pass 0.3.
        g.Pl(new List<double[]> { new[] { sx, yTop }, new[] { sx, yBot } }, ly, ly == "DN-N-XI" ? 0 : 0.3);
        g.T(s.Code, sx, yTop + 3, 2.4, 1, 0, "DN-CHU");
        // The diameter label is rotated 90° and placed at mid-height.
        g.T("Ø" + s.Dmax.ToString("0", IC), sx + 1.5, (yTop + yBot) / 2, 2, 0, Math.PI / 2, "DN-CHU");
        if (s.Sys == "H")
        {
          // chụp thông hơi
          g.L(sx - 3, yTop, sx + 3, yTop, "DN-SODO");
          g.L(sx - 3, yTop, sx, yTop + 2, "DN-SODO");
          g.L(sx + 3, yTop, sx, yTop + 2, "DN-SODO");
          g.T("chụp thông hơi", sx + 2, yTop + 6, 1.8, 0, 0, "DN-CHU");
        }
        else
        {
          // "X" stacks end in "BỂ TỰ HOẠI"; every other non-vent stack ends in "HỐ GA".
          string box = s.Sys == "X" ? "BỂ TỰ HOẠI" : "HỐ GA";
          g.Rect(sx - 9, yBot - 7, sx + 9, yBot, "DN-SODO");
          g.T(box, sx, yBot - 3.5, 1.8, 1, 0, "DN-CHU");
        }
        for (int z = 0; z <= top; z++)
        {
          // Every floor is checked, not only Z0 to Z1, so any fixture tied to this stack gets a
          // branch.
          var fx = R.Fix.Where(x => x.Floor == z && x.Stack == s.Code).ToList();
          if (fx.Count == 0) continue;
          double fy = Lv(R, z) + 6;
          // Rain stacks always label 90; other stacks take the largest Dd among that floor's
          // fixtures.
          double d = fx.Max(x => s.Sys == "M" ? 90 : x.Spec.Dd);
          // Sloped stub rising 3 over 16 from the stack.
          g.L(sx, fy, sx + 16, fy + 3, ly);
          g.T("Ø" + d.ToString("0", IC) + " i=" + DnPlumb.Pct(DnPlumb.Slope(d)), sx + 3, fy + 4.6, 1.7, 0, 0, "DN-CHU");
          g.T(FixList(fx), sx + 17, fy + 3, 1.7, 0, 0, "DN-CHU");
        }
      }
      g.T("Ống uPVC; thoát xí Ø110 → bể tự hoại; thoát rửa, thoát mưa → hố ga; thông hơi lên mái ≥ 600 có chụp; độ dốc ống nhánh theo TCVN 4474:1987.",
        x0, Lv(R, 0) - 34, 2, 0, 0, "DN-CHU");
    }


    // ================================================================
    // BẢNG VẬT TƯ THỐNG KÊ — cộng gộp cùng quy cách, khối lượng đo trên bản vẽ
    // (mặt bằng + đoạn đứng), có hệ số hao hụt. Chỉ để tham khảo, không thay dự toán.
    // ================================================================
    public static string Boq(Document doc, Point3d at)
    {
      // Returns the reader's message when no floors are read.
      Database db = doc.Database;
      string msg;
      List<DnFloor> floors = DnCad.ReadFloors(db, out msg);
      if (floors.Count == 0) return msg;
      double scale = DnCmds.Scale(db);
      DnOpt o = DnCmds.Opt;
      var rows = new List<string[]>();
      rows.Add(new[] { "STT", "Vật tư / thiết bị", "Quy cách", "ĐVT", "Khối lượng", "Ghi chú" });
      int n = 0;
      // add skips non-positive quantities, so absent items produce no row and the STT number
      // counts only the rows added. fmt "0" uses F0; anything else uses F1.
      Action<string, string, string, double, string, string> add = (name, spec, unit, q, fmt, note) =>
      {
        if (q <= 0) return;
        rows.Add(new[] { (++n).ToString(IC), name, spec, unit, fmt == "0" ? F0(q) : F1(q), note });
      };

      using (DocumentLock dl = doc.LockDocument())
      using (Transaction tr = db.TransactionManager.StartTransaction())
      {
        // Tags are read once and reused for every section; Item2 is the tag array and Item1 the
        // entity.
        var tags = DnCad.Tagged(tr, db).ToList();
        // Only DEV tags with more than 10 fields are used, so fields 3 and 10 always exist.
        var d = tags.Where(t => t.Item2[0] == "DEV" && t.Item2.Length > 10)
                    .Select(t => t.Item2).ToList();
        if (d.Count > 0) rows.Add(new[] { "", "A. PHẦN ĐIỆN", "", "", "", "" });
        // Groups are ordered by their code's index in DnSym.All through Order; unknown codes come
        // last.
        foreach (var g in d.GroupBy(a => a[3] == "DH" ? "DH|" + a[10] : a[3] == "OC_R" ? "OC_R|" + a[10] : a[3]).OrderBy(gq => Order(gq.First()[3])))   // điều hòa và ổ cắm riêng tách theo quy cách lưu lúc đặt
        {
          string code = g.First()[3];
          DnSym sy = DnSym.Of(code);
          if (sy == null || code == "DNG") continue;   // ngã 3 (không cấu kiện) không liệt kê vật tư
          string nm = sy.Name, spc = sy.Spec;
          // Air conditioners use stored field 10, without "ĐH ", as their spec.
          if (code == "DH") { nm = "Điều hòa treo tường 1 chiều"; spc = g.First()[10].Replace("ĐH ", ""); }
          if (code == "OC_R") nm = "Ổ cắm riêng " + (g.First()[10] == "ĐH" ? "điều hòa" : g.First()[10].ToLowerInvariant());
          // Symbols in group 'P' are not listed here, because panels are counted below from the
          // computed panels. The unit is "bộ" for DH and BNL and "cái" otherwise.
          if (sy.Grp != 'P') add(nm, spc, code == "DH" || code == "BNL" ? "bộ" : "cái", g.Count(),
            "0", sy.H > 0 ? "h = " + sy.H.ToString("0", IC) : "");
        }
        // tủ điện và aptomat không phải ký hiệu thiết bị trên bản vẽ — đếm theo lộ
        List<string> h;
        // Panels are recomputed here; their warnings go into h and are not reported.
        List<DnPanel> pans = DnCmds.Panels(tr, db, floors, out h);
        foreach (DnPanel p in pans)
          add(p.Main ? "Tủ điện tổng " + p.Code : "Tủ điện tầng " + p.Code,
            p.Circuits.Count + " lộ, vỏ tôn âm tường", "tủ", 1, "0", "");
        // Counts each non-feeder circuit's breaker plus each panel's main breaker, grouped by
        // exact breaker text; feeder circuits' breakers are not counted.
        foreach (var gq in pans.SelectMany(p => p.Circuits.Where(c => c.Kind != "F").Select(c => c.Breaker).Concat(new[] { p.Breaker }))
                             .GroupBy(b => b).OrderBy(b => b.Key))
          add(gq.Key.StartsWith("RCBO") ? "Aptomat chống giật" : "Aptomat", gq.Key, "cái", gq.Count(), "0", "");

        // dây + ống luồn: mỗi lộ 2 dây pha + trung tính và 1 dây tiếp địa
        DnCad.Copies(tr, db);
        // Keyed by conductor size. v[0] collects phase + neutral metres and v[1] earth metres, and
        // one size can collect both.
        var wire = new SortedDictionary<double, double[]>();
        Action<double, double> acc = (s, len) =>
        {
          double[] v; if (!wire.TryGetValue(s, out v)) wire[s] = v = new[] { 0.0, 0.0 };
          v[0] += 2 * len;                                               // 2 dây pha + N
          // The earth size comes from DnCalc.Earth and may land on a different key.
          double e = DnCalc.Earth(s);
          if (!wire.TryGetValue(e, out v)) wire[e] = v = new[] { 0.0, 0.0 };
          v[1] += len;                                                   // 1 dây E
        };
        double tong = 0;
        foreach (DnPanel p in pans)
        {
          DnFloor f = floors.FirstOrDefault(x => x.Code == p.Floor);
          // Panels on an unknown floor contribute no wire or conduit.
          if (f == null) continue;
          foreach (DnCircuit c in p.Circuits)
          {
            if (c.Kind == "F")
            {
              // A feeder is matched back to its floor through "F" + floor code; its length follows
              // the report's rule, 12 m when the floor is not found.
              DnFloor tang = floors.FirstOrDefault(x => "F" + x.Code == c.Code);
              double L = tang != null ? Math.Abs(tang.Elev - floors[0].Elev) / 1000 + 8 : 12;
              acc(c.S, L); tong += L;
            }
            else
            {
              // Branch length sums the DAY-tagged curves with this floor name and circuit code,
              // converts mm to m, multiplies by 1.15 and adds 2.5 m per device. Example: a 12000
              // mm route with 4 devices gives 13.8 + 10 = 23.8 m.
              double L = tags.Where(t => t.Item2[0] == "DAY" && t.Item2.Length > 3
                && t.Item2[2] == f.Name && t.Item2[3] == c.Code)
                .Sum(t => DnSheet.Len(t.Item1)) / 1000 * 1.15 + c.Devs.Count * 2.5;   // mặt bằng × 1,15 + 2,5 m/TB
              // tong adds each circuit's route length once, for the conduit row.
              acc(c.S, L); tong += L;
            }
          }
        }
        DnPanel main = pans.FirstOrDefault(p => p.Main);
        // A fixed 15 m, the same length used for the meter cable in the report.
        if (main != null) add("Cáp nguồn từ công tơ", main.Cable, "m", 15, "0", "ước 15 m");
        foreach (var v in wire)
        {
          // Lengths are rounded up to whole metres; a size with no earth length gets no earth row
          // because add skips 0.
          add("Dây đơn CV (Cu/PVC 450/750 V)", "1x" + DnCalc.S(v.Key) + "mm² pha + trung tính", "m", Math.Ceiling(v.Value[0]), "0", "2 dây × (tuyến × 1,15 + 2,5 m/TB)");
          add("Dây đơn CV (Cu/PVC 450/750 V)", "1x" + DnCalc.S(v.Key) + "mm² tiếp địa (vàng xanh)", "m", Math.Ceiling(v.Value[1]), "0", "1 dây / lộ");
        }
        add("Ống luồn dây PVC chôn tường, trần", "Ø20", "m", Math.Ceiling(tong), "0", "");

        // ống đồng điều hòa + ống thoát nước ngưng — theo tuyến × 1,1 + 1,5 m/bộ
        var tbo = new Dictionary<string, double>();
        double nuoc = 0;
        // Each AC pipe run counts its length × 1.1 + 1.5 m. The size is the "Ø6/Ø" plus digits
        // text found in field 4, or "Ø6/Ø10" when none matches; the condensate total adds the same
        // lengths.
        foreach (var t in tags.Where(t => t.Item2[0] == "ONGDH" && t.Item2.Length > 4))
        {
          double L = Len(t.Item1) / 1000 * 1.1 + 1.5;
          var m = Regex.Match(t.Item2[4], @"Ø6/Ø\d+");
          Acc(tbo, m.Success ? m.Value : "Ø6/Ø10", L);
          nuoc += L;
        }
        foreach (var gq in tbo.OrderBy(k => k.Key))
          add("Ống đồng điều hòa (gas + lỏng), bọc bảo ôn", gq.Key, "m", Math.Ceiling(gq.Value), "0", "tuyến × 1,1 + 1,5 m/bộ");
        add("Ống thoát nước ngưng điều hòa PVC", "Ø21", "m", Math.Ceiling(nuoc), "0", "");

        var tbr = tags.Where(t => t.Item2[0] == "ONG" && t.Item2.Length > 4).ToList();
        var tbrTruc = tags.Where(t => t.Item2[0] == "TRUC" && t.Item2.Length > 5).ToList();
        // The section B header is added only when pipe or stack tags exist.
        if (tbr.Count + tbrTruc.Count > 0)
          rows.Add(new[] { "", "B. PHẦN CẤP THOÁT NƯỚC", "", "", "", "" });
        var pipeQty = new Dictionary<string, double>();
        // Horizontal pipes are keyed "name|diameter" from fields 3 and 4, with 10 % added.
        foreach (var t in tbr) Acc(pipeQty, DnSheet.PipeName(t.Item2[3]) + "|" + t.Item2[4], Len(t.Item1) / 1000 * 1.1);
        foreach (var t in tbrTruc)
        {
          DnFloor tang = floors.FirstOrDefault(x => x.Name == t.Item2[2]);
          // A stack tag counts one floor height, or 3.3 m when its floor name is not found.
          double hTang = tang != null ? tang.H / 1000 : 3.3;
          Acc(pipeQty, DnSheet.PipeName(t.Item2[4]) + "|" + t.Item2[5], hTang);
        }
        foreach (var gq in pipeQty.OrderBy(k => k.Key))
        {
          // The key is split back at '|'; names starting "Ống PPR" get a PPR spec and the rest
          // uPVC.
          string[] sp = gq.Key.Split('|');
          bool ppr = sp[0].StartsWith("Ống PPR");
          add(sp[0], (ppr ? "PPR Ø" : "uPVC Ø") + sp[1], "m", Math.Ceiling(gq.Value), "0", "");
        }
        // Field 3 of every MARK tag, counted by code below.
        var fix = tags.Where(t => t.Item2[0] == "MARK" && t.Item2.Length > 3).Select(t => t.Item2[3]).ToList();
        add("Van khóa nhánh", "PPR Ø25", "cái", fix.Count(m => m == "VAN"), "0", "");
        add("Phễu thu sàn", "inox chống mùi Ø60 / Ø90", "cái", fix.Count(m => m == "PHEU"), "0", "");
        int nC = fix.Count(m => m == "DCL" || m == "DCN"), nX = fix.Count(m => m == "DT");
        add("Tê, cút, măng sông PPR", "Ø20–Ø32", "bộ", nC, "0", "ước tính 1 bộ / điểm chờ");
        // Drain fittings are counted as the DT points plus the floor drains.
        add("Tê, cút, chếch uPVC", "Ø42–Ø110", "bộ", nX + fix.Count(m => m == "PHEU"), "0", "ước tính 1 bộ / điểm thoát");
        // The tank, pump and vent caps are listed only when pipes or stacks exist.
        if (tbr.Count + tbrTruc.Count > 0)
        {
          add("Bồn nước inox mái", o.Tank + " L, kèm phao cơ", "bồn", 1, "0", "");
          add("Máy bơm nước", "H ≥ " + DnPlumb.PumpHead(floors).ToString("0", IC) + " m, Q ≥ " + F1(o.Tank / 1000.0) + " m³/h", "bộ", 1, "0", "bể ngầm → bồn mái");
          // Vent caps count the distinct field-3 codes of stack tags with system "H".
          add("Ống thông hơi chụp mái", "uPVC", "bộ", tbrTruc.Where(t => t.Item2[4] == "H").Select(t => t.Item2[3]).Distinct().Count(), "0", "");
        }

        // Begin erases the previous THONGKE output only after all quantities have been gathered.
        var pen = Begin(tr, db, "THONGKE", at, scale);
        var locBoq = pen.Chunks(0, 0, "BẢNG THỐNG KÊ VẬT TƯ ĐIỆN NƯỚC",
          new double[] { 9, 56, 40, 10, 16, 44 }, rows, 6,
          new[] { 1, 0, 0, 1, 2, 0 }, new HashSet<int>(rows.Select((r, i) => new { r, i }).Where(x => x.r[0] == "" && x.i > 0).Select(x => x.i)), 198, 60, 8);
        double[] locBoqLast = locBoq[locBoq.Count - 1];
        pen.T("Khối lượng đo trên bản vẽ (mặt bằng × hệ số hao hụt + đoạn đứng) — chỉ để tham khảo, kiểm tra lại khi lập dự toán.",
          locBoqLast[0], locBoqLast[3] - 5, 2, 0, 0, "DN-CHU");
        tr.Commit();
      }
      // The count leaves out the header row but includes the section rows.
      return (rows.Count - 1) + " dòng";
    }

    private static int Order(string code)
    {
      // Index in DnSym.All, or 999 for an unknown code, so unknown codes sort last.
      int k = DnSym.All.FindIndex(s => s.Code == code);
      return k < 0 ? 999 : k;
    }

    private static void Acc(Dictionary<string, double> d, string k, double v)
    {
      // A missing key reads as 0, so the first call simply stores v.
      double o; d.TryGetValue(k, out o); d[k] = o + v;
    }

    private static double Len(Entity e)
    {
      // Non-curves, and curves whose length lookup throws, count as 0; for a curve, the distance
      // at EndParam is its full length.
      Curve c = e as Curve;
      if (c == null) return 0;
      try { return c.GetDistanceAtParameter(c.EndParam); } catch { return 0; }
    }

    /// <summary>Tên ống theo hệ (C, N, X, M, H; còn lại thoát rửa).</summary>
    private static string PipeName(string sys)
    {
      // "R" and any unrecognised system fall through to the default name.
      switch (sys) { case "C": return "Ống PPR cấp nước lạnh"; case "N": return "Ống PPR cấp nước nóng"; case "X": return "Ống uPVC thoát xí"; case "M": return "Ống uPVC thoát mưa"; case "H": return "Ống uPVC thông hơi"; default: return "Ống uPVC thoát rửa"; }
    }

    // ================================================================
    // CHÚ THÍCH KÝ HIỆU — chỉ các ký hiệu có trên bản vẽ
    // ================================================================
    public static string Legend(Document doc, Point3d at)
    {
      Database db = doc.Database;
      double scale = DnCmds.Scale(db);
      int count = 0;
      using (DocumentLock dl = doc.LockDocument())
      using (Transaction tr = db.TransactionManager.StartTransaction())
      {
        var tags = DnCad.Tagged(tr, db).ToList();
        // Sets of the codes present on the drawing: device codes, mark codes and pipe systems.
        var codes = new HashSet<string>(tags.Where(t => t.Item2[0] == "DEV" && t.Item2.Length > 3).Select(t => t.Item2[3]));
        var marks = new HashSet<string>(tags.Where(t => t.Item2[0] == "MARK" && t.Item2.Length > 3).Select(t => t.Item2[3]));
        var pipes = new HashSet<string>(tags.Where(t => t.Item2[0] == "ONG" && t.Item2.Length > 3).Select(t => t.Item2[3]));
        bool hasStack = tags.Any(t => t.Item2[0] == "TRUC");
        bool hasWire = tags.Any(t => t.Item2[0] == "DAY");
        // Wire tags alone do not count. With no devices, marks, pipes or stacks the method commits
        // and returns before Begin, so an older legend is left in place.
        if (codes.Count + marks.Count + pipes.Count == 0 && !hasStack)
        {
          tr.Commit();
          return "Chưa có ký hiệu điện nước trên bản vẽ.";
        }
        Pen g = Begin(tr, db, "CHUTHICH", at, scale);
        double[] w = { 24, 66, 40, 34 };
        double rh = 9;
        var rows = new List<string[]> { new[] { "Ký hiệu", "Tên", "Quy cách", "Lắp đặt" } };
        // draws[i] draws the symbol for rows[i + 1], so both lists must grow together, one entry
        // per data row.
        var draws = new List<Action<double, double>>();
        // Symbols are listed in DnSym.All order, only when present on the drawing.
        foreach (DnSym s in DnSym.All.Where(s => codes.Contains(s.Code)))
        {
          // The local copy gives each lambda its own symbol.
          DnSym sy = s;
          rows.Add(new[] { "", sy.Name, sy.Spec,
            sy.H > 0 ? "h = " + sy.H.ToString("0", IC) + " từ sàn" : sy.Grp == 'S' ? "theo thiết bị" : "trên trần" });
          // Wall symbols are drawn 1.4 lower; DEN_TUYP is drawn at 0.8 scale.
          draws.Add((x, y) => g.Sym(sy.Code, x + 12, y - (sy.Wall ? 1.4 : 0), sy.Code == "DEN_TUYP" ? 0.8 : 1, 0,
            sy.Grp == 'P' ? "DN-D-TUDIEN" : "DN-D-THIETBI"));
        }
        if (hasWire)
        {
          double sock = DnCmds.Opt.SocketWire;
          rows.Add(new[] { "", "Dây chiếu sáng (dây đơn, đi trần)", DnCalc.CableText(1.5, false), "" });
          draws.Add((x, y) => g.Pl(new List<double[]> { new[] { x + 3, y, 0.3 }, new[] { x + 21, y } }, "DN-D-DAY", 0));
          rows.Add(new[] { "", "Dây ổ cắm / thiết bị (dây đơn, chôn tường)", "≥ " + DnCalc.CableText(sock, false), "" });
          draws.Add((x, y) => g.Pl(new List<double[]> { new[] { x + 3, y, 0.3 }, new[] { x + 21, y } }, "DN-D-DAYOC", 0.3));
        }
        if (tags.Any(t => t.Item2[0] == "ONGDH"))
        {
          rows.Add(new[] { "", "Ống đồng gas + ống nước ngưng điều hòa (đi trần)", "Cu Ø6/Ø10…, PVC Ø21", "" });
          draws.Add((x, y) => g.Pl(new List<double[]> { new[] { x + 3, y }, new[] { x + 21, y } }, "DN-DH-ONG", 0.3));
        }
        // Marks are listed in this fixed order, only when present; HG is drawn at half scale.
        foreach (string m in new[] { "VAN", "DCL", "DCN", "PHEU", "DT", "HG" }.Where(marks.Contains))
        {
          string mk = m;
          string name = mk == "VAN" ? "Van khóa" : mk == "DCL" ? "Điểm chờ nước lạnh" : mk == "DCN" ? "Điểm chờ nước nóng"
            : mk == "PHEU" ? "Phễu thu sàn" : mk == "DT" ? "Điểm thoát thiết bị" : "Hố ga";
          rows.Add(new[] { "", name, "", "" });
          draws.Add((x, y) => g.Sym(mk, x + 12, y, mk == "HG" ? 0.5 : 1, 0, "DN-N-THIETBI"));
        }
        if (hasStack)
        {
          rows.Add(new[] { "", "Trục ống đứng (TC cấp, TX xí, TR rửa, TH thông hơi, TM mưa)", "", "" });
          draws.Add((x, y) => g.Sym("TRUC", x + 12, y, 1, 0, "DN-N-TRUC"));
        }
        // "H" is not in this list; vents appear only in the shared stack row.
        foreach (string p in new[] { "C", "N", "X", "R", "M" }.Where(pipes.Contains))
        {
          string sys = p;
          rows.Add(new[] { "", PipeName(sys), "", "" });
          draws.Add((x, y) => g.Pl(new List<double[]> { new[] { x + 3, y }, new[] { x + 21, y } }, DnCad.PipeLayer(sys),
            sys == "C" || sys == "X" ? 0 : 0.3));
        }
        // Each part maps back to rows. Row r of a part is drawn at −(r − first + 1.5)·rh, the
        // header being position 0. Example: first = 1 and rh = 9 put row 1 at −13.5, the centre of
        // the band from −9 to −18.
        foreach (double[] v in g.Chunks(0, 0, "CHÚ THÍCH KÝ HIỆU", w, rows, rh, new[] { 1, 0, 0, 0 }, null, 190, 60, 0))
          for (int r = (int)v[1]; r < v[1] + v[2]; r++)
            draws[r - 1](v[0], -(r - v[1] + 1.5) * rh);
        // The count leaves out the header row.
        count = rows.Count - 1;
        tr.Commit();
      }
      return count + " ký hiệu";
    }
  }
}
