using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia {
  // Đặt số kích thước TRƯỚC khi vẽ: đủ chỗ thì để giữa, không thì chọn vị trí ít đè nhất.
  // Hệ tọa độ cục bộ: đoạn là H hoặc V.
  // Chạy 3 vòng đặt số, sau đó rút đường gióng cắt số khác.
  public static class DimFit {
    public class Result { public Dictionary<E, double[]> Text = new Dictionary<E, double[]>(); public Dictionary<E, double[]> Ext = new Dictionary<E, double[]>(); }
    class Box { public double X0; public double Y0; public double X1; public double Y1;
      public Box(double a, double b, double c, double d) { X0 = Math.Min(a, c); Y0 = Math.Min(b, d); X1 = Math.Max(a, c); Y1 = Math.Max(b, d); } }
    class D { public E E; public bool H; public double A; public double B; public double Line; public double Ref1; public double Ref2;
      public double W; public bool Fit; public Box Txt; public string Row;
      public double Mid { get { return (A + B) / 2.0; } } }
    public static bool Shx;

    /// <summary>
    /// Strict comparisons mean boxes that only share an edge do not overlap, and a null box never
    /// hits.
    /// </summary>
    static bool Hit(Box a, Box b) { return a != null && b != null && a.X0 < b.X1 && b.X0 < a.X1 && a.Y0 < b.Y1 && b.Y0 < a.Y1; }
    // Đoạn [(x0,y0)-(x1,y1)] trúng hộp theo slab.
    static bool SegHit(double x0, double y0, double x1, double y1, Box b) {
      double t0 = 0, t1 = 1, dx = x1 - x0, dy = y1 - y0;
      double[] p = { -dx, dx, -dy, dy };
      double[] q = { x0 - b.X0, b.X1 - x0, y0 - b.Y0, b.Y1 - y0 };
      for (int i = 0; i < 4; i++) {
        // A segment parallel to this slab misses only when it lies outside it.
        if (Math.Abs(p[i]) < 1e-12) { if (q[i] < 0) return false; continue; }
        double r = q[i] / p[i];
        if (p[i] < 0) { if (r > t1) return false; if (r > t0) t0 = r; }
        else { if (r < t0) return false; if (r < t1) t1 = r; }
      }
      // Strict comparison means a segment that only touches the box at one point is not a hit.
      return t0 < t1;
    }
    static Box TBox(bool horiz, double cx, double cy, double w, double h) {
      return horiz ? new Box(cx - w / 2, cy - h / 2, cx + w / 2, cy + h / 2)
                   : new Box(cx - h / 2, cy - w / 2, cx + h / 2, cy + w / 2);
    }
    // Bề rộng số: Arial.ttf và simplex.shx có hệ số chữ số khác nhau — dùng mẫu đã đo. Số theo Lf.
    public static double W(string s, double h) { return Shx ? (0.952 * s.Length - 0.286) * h : (0.69 * s.Length + 0.12) * h; }
    public static double TextW(E e, double h) {
      double span = e.T == 'H' ? Math.Abs(e.X2 - e.X1) : Math.Abs(e.Y2 - e.Y1);
      // An Lf that is zero or negative counts as 1.
      return W((Math.Round(span * (e.Lf > 0 ? e.Lf : 1.0))).ToString(CultureInfo.InvariantCulture), h);
    }
    // Cho tâm vào hàng tối thiểu (kéo về tâm nhóm), giãn đủ gp giữa các số kề; hàng rộng vẫn thành hàng.
    static List<double> Pack(List<double> mid, List<double> w, double gp) {
      int n = mid.Count; double[] r = new double[n];
      for (int i = 0; i < n; i++) r[i] = i == 0 ? mid[i] : Math.Max(mid[i], r[i - 1] + (w[i - 1] + w[i]) / 2.0 + gp);
      int st = 0;
      // When r[k] needed no push, the block [st,k) is closed and shifted back by its mean push, so
      // the block stays centred on its mids. Example: mids 0,1, widths 4,4, gp 1 give r = 0,5,
      // then pushes 0,4 with mean 2 give -2,3.
      for (int k = 1; k <= n; k++) {
        if (k == n || r[k] <= mid[k] + 1e-9) {
          double sh = 0; for (int i = st; i < k; i++) sh += r[i] - mid[i];
          sh /= k - st; for (int i = st; i < k; i++) r[i] -= sh; st = k;
        }
      }
      // Shifting a block back can crowd the previous block, so the spacing is enforced once more.
      for (int i = 1; i < n; i++) r[i] = Math.Max(r[i], r[i - 1] + (w[i - 1] + w[i]) / 2.0 + gp);
      return r.ToList();
    }

    // std = {"txt","gap","exe","dle","asz","tw","mark"} đổi sang model, trả vị trí số + kế (biên nét ngoài).
    public static Result Place(IList<E> es, double S, Dictionary<string, double> std) {
      Result res = new Result();
      double th = std["txt"] * S, gp = std["gap"] * S, exe = std["exe"] * S;
      // With marks there is no dimension-line extension, and twice the mark size is kept clear
      // instead.
      double dle = std["mark"] > 0 ? 0 : std["dle"] * S, aO = std["mark"] > 0 ? 2 * std["asz"] * S : 0;
      double tk = std["mark"] > 0 ? 0 : (0.6 * std["asz"] + 0.4 * std["tw"]) * S;
      List<D> ds = new List<D>();
      foreach (E e in es) {
        if (e.T != 'H' && e.T != 'V') continue;
        bool horiz = e.T == 'H';
        D d = new D { E = e, H = horiz, A = horiz ? Math.Min(e.X1, e.X2) : Math.Min(e.Y1, e.Y2),
          B = horiz ? Math.Max(e.X1, e.X2) : Math.Max(e.Y1, e.Y2), Line = horiz ? e.Y2 : e.X2, W = TextW(e, th) };
        // Zero-length spans get no entry in the result.
        if (d.B - d.A < 1e-6) continue;
        d.Ref1 = d.Ref2 = horiz ? e.Y1 : e.X1;
        // Example: W = 3, gp = 0.5 and aO = 0 need a span of at least 4.
        d.Fit = d.B - d.A >= d.W + 2 * gp + aO;
        // Dimension lines that round to the same multiple of 0.2*S share a row.
        d.Row = e.T + ":" + Math.Round(d.Line / Math.Max(1e-6, 0.2 * S));
        // Horizontal text goes above its line, vertical text to its left.
        double si = (horiz ? 1 : -1) * (gp + th / 2.0);
        if (d.Fit) {
          d.Txt = horiz ? TBox(true, d.Mid, d.Line + si, d.W, th) : TBox(false, d.Line + si, d.Mid, d.W, th);
          // hẹp: ghi vị trí số; nếu chưa đủ chỗ cho mũi tên thì nâng thêm tk
          if (d.B - d.A < d.W + 2 * gp + 2 * th) {
            double sj = d.B - d.A < d.W + 2 * gp + 2 * tk ? si + (horiz ? 1 : -1) * tk : si;
            res.Text[e] = horiz ? new double[] { d.Mid, d.Line + sj } : new double[] { d.Line + sj, d.Mid };
            d.Txt = horiz ? TBox(true, d.Mid, d.Line + sj, d.W, th) : TBox(false, d.Line + sj, d.Mid, d.W, th);
          }
        }
        ds.Add(d);
      }
      if (ds.Count == 0) return res;
      // Vật chướng: chữ (T) rộng ~0.62h mỗi ký tự, canh theo Ha/Va, có thể xoay 90°; ký hiệu (K).
      List<Box> obst = new List<Box>();
      foreach (E l in es) {
        if (l.T == 'T' && !string.IsNullOrEmpty(l.S)) {
          double tw = l.S.Length * 0.62 * l.H;
          double ax = l.Ha == 'c' ? -tw / 2 : l.Ha == 'r' ? -tw : 0;
          double ay = l.Va == 'm' ? -l.H / 2 : l.Va == 't' ? -l.H : 0;
          bool vert = Math.Abs(Math.Abs(l.Rot) - 90) < 1;
          obst.Add(vert
            ? new Box(l.X1 - ay - l.H - gp, l.Y1 + ax - gp, l.X1 - ay + gp, l.Y1 + ax + tw + gp)
            : new Box(l.X1 + ax - gp, l.Y1 + ay - gp, l.X1 + ax + tw + gp, l.Y1 + ay + l.H + gp));
        } else if (l.T == 'K') {
          double r = l.R; double L = Math.Max(3, (l.S ?? "").Length) * 0.5 * l.H + 2 * r;
          obst.Add(l.Ha == 'r' ? new Box(l.X1 - L, l.Y1 - 1.3 * l.H, l.X1 + 2 * r, l.Y1 + 1.3 * l.H)
                               : new Box(l.X1 - 2 * r, l.Y1 - 1.3 * l.H, l.X1 + L, l.Y1 + 1.3 * l.H));
        }
      }
      Func<D, List<double[]>> lines = delegate (D d) {
        // Extensions run exe past the line, away from the reference. A line lying on its reference
        // extends toward negative.
        double sgn = Math.Sign(d.Line - d.Ref1); if (sgn == 0) sgn = -1;
        List<double[]> o = new List<double[]>();
        if (d.H) {
          o.Add(new double[] { d.A, d.Ref1, d.A, d.Line + sgn * exe });
          o.Add(new double[] { d.B, d.Ref2, d.B, d.Line + sgn * exe });
          o.Add(new double[] { d.A - dle, d.Line, d.B + dle, d.Line });
        } else {
          o.Add(new double[] { d.Ref1, d.A, d.Line + sgn * exe, d.A });
          o.Add(new double[] { d.Ref2, d.B, d.Line + sgn * exe, d.B });
          o.Add(new double[] { d.Line, d.A - dle, d.Line, d.B + dle });
        }
        return o;
      };
      // điểm phạt: trúng số khác (+3), trúng vạch của kích thước khác (+2), trúng vật chướng (+3)
      Func<Box, D, int> sc = delegate (Box bx, D d) {
        int s = 0;
        foreach (D o in ds) if (o != d) {
          if (Hit(bx, o.Txt)) s += 3;
          foreach (double[] q in lines(o)) if (SegHit(q[0], q[1], q[2], q[3], bx)) s += 2;
        }
        foreach (Box q in obst) if (Hit(bx, q)) s += 3;
        return s;
      };
      Dictionary<D, double> rack = new Dictionary<D, double>();
      // Only dimensions that do not fit get a rack slot, which is exactly the set in order, so
      // rack[d] always exists.
      foreach (var g in ds.Where(x => !x.Fit).GroupBy(x => x.Row)) {
        List<D> rw = g.OrderBy(x => x.A).ToList();
        List<double> ms = rw.Select(x => x.Mid).ToList(), wd = rw.Select(x => x.W).ToList();
        List<double> rs = Pack(ms, wd, 1.5 * gp);
        for (int k = 0; k < rw.Count; k++) rack[rw[k]] = rs[k];
      }
      // Thứ tự đặt: các số không vừa, theo hàng rồi theo A.
      List<D> order = ds.Where(x => !x.Fit).OrderBy(x => x.Row).ThenBy(x => x.A).ToList();
      // Each placement updates d.Txt, which later scores read, so repeated passes let early
      // placements react to later ones.
      for (int pass = 0; pass < 3; pass++) {
        foreach (D d in order) {
          // Neighbours are dimensions in the same row whose end meets this one within 0.5. The
          // longest match is taken.
          D L = ds.Where(x => x.Row == d.Row && x != d).OrderByDescending(x => x.B - x.A).FirstOrDefault(x => Math.Abs(x.B - d.A) < 0.5);
          D R = ds.Where(x => x.Row == d.Row && x != d).OrderByDescending(x => x.B - x.A).FirstOrDefault(x => Math.Abs(x.A - d.B) < 0.5);
          double side = d.H ? 1 : -1, lvl = d.Line + side * (gp + th / 2.0), lvlS = d.Line + side * (gp + tk + th / 2.0);
          double sgn = Math.Sign(d.Line - d.Ref1); if (sgn == 0) sgn = -side;
          double lvlE = d.Line + sgn * (exe + gp + th / 2.0);
          double gLX = d.A - gp - tk - d.W / 2, gRX = d.B + gp + tk + d.W / 2;
          // ứng viên: giữa nâng mức, ra ngoài hai đầu, sang đoạn kề rộng, theo hàng xếp, phía đường gióng
          List<double[]> P = new List<double[]>();
          if (d.B - d.A >= d.W + 0.4 * gp + aO) P.Add(new double[] { d.Mid, lvlS });
          if (L == null) P.Add(new double[] { gLX, lvl });
          if (R == null) P.Add(new double[] { gRX, lvl });
          // A fitted neighbour is used only when half its free space can hold this text plus gaps
          // and arrow room.
          foreach (D n in new D[] { R, L }.Where(x => x != null && x.Fit && (x.B - x.A - x.W) / 2 >= d.W + 2 * gp + tk).OrderByDescending(x => x.B - x.A))
            P.Add(new double[] { n == R ? gRX : gLX, lvl });
          P.Add(new double[] { rack[d], lvlE });
          P.Add(new double[] { d.Mid, lvlE });
          if (L == null) P.Add(new double[] { gLX, lvlE });
          if (R == null) P.Add(new double[] { gRX, lvlE });
          foreach (int j in new int[] { 0, 1 })
            foreach (double o in new double[] { 0, -(d.W / 2 + gp), d.W / 2 + gp, -(d.W + 2 * gp), (d.W + 2 * gp) })
              if (j > 0 || o != 0) P.Add(new double[] { d.Mid + o, lvlE + sgn * j * (th + gp) }); // rộng/ngang level
          Box best = null; double[] bp = null; int bs = int.MaxValue;
          // Candidate order is the priority: the first lowest score wins, and a score of zero
          // stops the search.
          foreach (double[] p in P) {
            Box bx = d.H ? TBox(true, p[0], p[1], d.W, th) : TBox(false, p[1], p[0], d.W, th);
            int s = sc(bx, d);
            if (s < bs) { bs = s; best = bx; bp = p; }
            if (s == 0) break;
          }
          // P always holds the two lvlE candidates added above, so best and bp are never null
          // here.
          d.Txt = best; res.Text[d.E] = d.H ? new double[] { bp[0], bp[1] } : new double[] { bp[1], bp[0] };
        }
      }
      // đường gióng cắt số của kích thước khác: rút gốc về đường kích thước đó
      foreach (D d in ds) {
        bool moved = false;
        for (int og = 0; og < 2; og++) {
          double o = og == 0 ? d.A : d.B, r = og == 0 ? d.Ref1 : d.Ref2;
          // Nearest lines come first, so the extension is shortened by the least amount.
          foreach (D h in ds.Where(x => x != d && x.Txt != null && x.H == d.H).OrderBy(x => Math.Abs(x.Line - d.Line))) {
            // Only dimensions whose line lies strictly between the reference point and this
            // dimension line can cut the extension.
            if ((h.Line - r) * (h.Line - d.Line) >= 0) continue;
            bool hit = d.H ? SegHit(o, r, o, d.Line, h.Txt) : SegHit(r, o, d.Line, o, h.Txt);
            if (hit) { r = h.Line; moved = true; break; }
          }
          if (og == 0) d.Ref1 = r; else d.Ref2 = r;
        }
        // Ext holds only dimensions whose reference points changed.
        if (moved) res.Ext[d.E] = new double[] { d.Ref1, d.Ref2 };
      }
      return res;
    }
  }
}
