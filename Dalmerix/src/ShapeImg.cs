/*
 * Draws a bar with Views.Sketch into a Dwg and measures the bounding box of its line, polyline and
 * text entities. It then scales that box to fit a small cell, draws on a transparent bitmap three
 * times the output size, and returns the result as PNG bytes. Key joins the type, dims, Nl and Txt
 * of the same bar into a cache string.
 */
using System;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace TorvoLia
{
    /// <summary>Render thanh phuong an thanh PNG (scale 3x, nen trong suot) de hien trong combobox thiet ke rieng.
    /// Dung lai hinh hoc cua Dwg (Views.Sketch) va Preview.Txt de ve chu.</summary>
    public static class ShapeImg
    {
        public const int CellW = 299, CellH = 60;   // o combobox thiet ke rieng (bo chon loai)
        /// <summary>
        /// The bitmap is SS times w by h, while the out values w and h report the unscaled size.
        /// </summary>
        const int SS = 3;                            // ss cao cho ro net khi thu nho

        /// <summary>Khoa cache cho phuong an</summary>
        public static string Key(Bar b)
            => b.Type + "|" + string.Join(",", (b.Dims ?? new int[0]).Select(v => v.ToString())) + "|" + b.Nl
               + (b.Txt != null ? "|" + string.Join(",", b.Txt) : "");

        /// <summary>Render phuong an a ra PNG nen trong suot</summary>
        public static byte[] Png(Bar b, out int w, out int h)
        {
            var g = new Dwg(1.0);
                Views.Sketch(g, b, 0, 0, 36, 2.6);
            var bb = new Bnd();
            foreach (var e in g.Es)
                if (e.T == 'L') { bb.Add(e.X1, e.Y1); bb.Add(e.X2, e.Y2); }
                else if (e.T == 'P') { foreach (var q in e.Pts) bb.Add(q[0], q[1]); }
                else if (e.T == 'T')
                {
                    // Text width is estimated as 0.7 of the height per character, so "AB" with H 2
                    // spans 2.8. The alignment codes then shift the left and bottom edges.
                    double tw = 0.7 * e.H * (e.S ?? "").Length, th = e.H;
                    double xL = e.Ha == 'c' ? e.X1 - tw / 2 : e.Ha == 'r' ? e.X1 - tw : e.X1;
                    double yB = e.Va == 'm' ? e.Y1 - th / 2 : e.Va == 't' ? e.Y1 - th : e.Y1;
                    bb.Add(xL, yB); bb.Add(xL + tw, yB + th);
                }
            // A drawing with no entities gets a unit box, so the division below has nonzero sizes.
            if (bb.Empty) { bb.Add(0, 0); bb.Add(1, 1); }
            // k is pixels per drawing unit, capped at 5.5. For a 100 by 10 box, k = min(5.5, 2.85,
            // 5.2) = 2.85.
            double k = Math.Min(5.5, Math.Min(285.0 / bb.W, 52.0 / bb.Ht));
            w = (int)Math.Ceiling(bb.W * k) + 8;
            h = (int)Math.Ceiling(bb.Ht * k) + 6;
            // mx and my move the origin by the 4 and 3 pixel margins that were added to w and h,
            // converted to drawing units.
            double s = k * SS, mx = bb.X0 - 4.0 / k, my = bb.Y1 + 3.0 / k;
            // Drawing y grows upward and bitmap y grows downward, so P flips y and scales by s.
            Func<double, double, PointF> P = (x, y) => new PointF((float)((x - mx) * s), (float)((my - y) * s));

            using (var bmp = new Bitmap(w * SS, h * SS, PixelFormat.Format32bppArgb))
            {
                using (var gr = Graphics.FromImage(bmp))
                {
                    gr.Clear(Color.Transparent);
                    gr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    gr.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    // A width of 6.6 at SS scale is 2.2 pixels at the unscaled size.
                    using (var pen = new Pen(Color.FromArgb(200, 0, 0), 6.6000004f)
                    { LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
                      StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round })
                    {
                        foreach (var e in g.Es)
                            if (e.T == 'L') gr.DrawLine(pen, P(e.X1, e.Y1), P(e.X2, e.Y2));
                            else if (e.T == 'P')
                            {
                                var pts = e.Pts.Select(q => P(q[0], q[1])).ToArray();
                                if (e.Cl) gr.DrawPolygon(pen, pts); else gr.DrawLines(pen, pts);
                            }
                    }
                    // Text is drawn after all strokes so labels sit on top, and entities on layer
                    // "KT" are drawn in gray.
                    foreach (var e in g.Es.Where(x => x.T == 'T'))
                        Preview.Txt(gr, e.Ly == "KT" ? Color.FromArgb(90, 90, 90) : Color.Black, P(e.X1, e.Y1),
                                    e.S, e.H * s, e.Ha, e.Va, e.Rot, false);
                }
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    return ms.ToArray();
                }
            }
        }

    }
}
