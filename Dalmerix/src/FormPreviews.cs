/*
 * Draws small live preview sketches inside dialogs from the values currently entered in a
 * DlgSection. Paint looks up a drawing routine by dialog name, ignoring case, and runs it. If the
 * routine throws, Paint prints the exception message into the preview area instead. Each routine
 * reads numbers with N and piece sizes with Size, and maps a sample room, wall or building
 * measured in millimetres onto its pixel box through a Fit. It then draws outlines, hatching and
 * dimensions using the shared colours and the Dim and Cap helpers. Has lets a caller check whether
 * a dialog has a preview before asking Paint for one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TorvoLia
{
    // Hình minh hoạ trong hộp thoại, vẽ theo các giá trị đang nhập.
    internal static class FormPreviews
    {
        /// <summary>
        /// The comparer makes "KTMB_CEIL" and "ktmb_ceil" the same key. Only these six dialog keys
        /// have previews.
        /// </summary>
        private static readonly Dictionary<string, Action<Graphics, Rectangle, DlgSection>> P
            = new Dictionary<string, Action<Graphics, Rectangle, DlgSection>>(StringComparer.OrdinalIgnoreCase)
            {   { "ktmb_floor2", Floor }, { "ktmb_ceil", Ceil }, { "ktmb_wallfin", WallFin },
                { "ktmb_matcat", Section }, { "ktmb_detail", Detail }, { "ktmb_wc", Wc } };
        /// <summary>
        /// Uses the same case-insensitive lookup as Paint, so Has and Paint always agree on which
        /// dialogs draw something.
        /// </summary>
        internal static bool Has(string dialog) { return P.ContainsKey(dialog); }
        /// <summary>
        /// An unknown dialog draws nothing. An exception from a painter is not rethrown: its
        /// message is drawn word-wrapped in the dim colour across the whole preview rectangle.
        /// </summary>
        internal static void Paint(string dialog, Graphics g, Rectangle r, DlgSection s)
        { Action<Graphics, Rectangle, DlgSection> a; if (!P.TryGetValue(dialog, out a)) return; try { a(g, r, s); }
          catch (Exception e) { TextRenderer.DrawText(g, "(không vẽ được: " + e.Message + ")",
              DtPalette.F, r, DtPalette.Dim, TextFormatFlags.WordBreak); } }

        /// <summary>
        /// Ink is a property, so it is read again on every use and the main line colour follows
        /// DtPalette.Dark at each repaint: light grey on a dark theme, near-black otherwise.
        /// </summary>
        private static Color Ink => DtPalette.Dark ? Color.FromArgb(215, 220, 228) : Color.FromArgb(40, 40, 40);
        private static readonly Color Acc = Color.FromArgb(90, 175, 255);     // nét phụ, nhãn
        private static readonly Color Warm = Color.FromArgb(235, 160, 70);    // vật tham chiếu
        private static readonly Color Soft = Color.FromArgb(120, 200, 140);   // phần thi công thêm

        /// <summary>
        /// Trims the field and turns commas into dots before parsing with the invariant culture, so
        /// "2,5" and "2.5" both give 2.5. A missing value, empty text or unparsable text returns
        /// the default d; for example, "abc" read with default 0 gives 0.
        /// </summary>
        private static double N(DlgSection s, string k, double d)
        { double v; return double.TryParse((s.Val(k) ?? "").Trim().Replace(',', '.'),
              NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : d; }

        // Kích thước viên/ô từ chữ "300x600", "450 × 450", "600x90" — dùng để kẻ ổ.
        private static double[] Size(string text, double dw, double dh)
        {
            // Takes the first pair of numbers joined by x, X or ×, with optional spaces and either
            // decimal separator. Text around the pair is ignored, so "Tile 300x600 glazed" yields
            // 300 and 600, in that order.
            Match m = Regex.Match(text ?? "", @"(\d+(?:[.,]\d+)?)\s*[xX×]\s*(\d+(?:[.,]\d+)?)");
            double a, b;
            // Both numbers must parse and be positive. If nothing matches, which includes null
            // text, or if either number fails these checks, the defaults are returned; for
            // example, "0x600" gives {dw, dh}.
            if (m.Success && double.TryParse(m.Groups[1].Value.Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out a)
                && double.TryParse(m.Groups[2].Value.Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out b) && a > 0 && b > 0)
                return new[] { a, b };
            return new[] { dw, dh };
        }

        /// <summary>
        /// TextRenderer needs an integer Point, so the float position is rounded to the nearest
        /// pixel. The text is drawn on a single line with no bounding box.
        /// </summary>
        private static void Text(Graphics g, string t, float x, float y, Color c)
        { TextRenderer.DrawText(g, t, DtPalette.F, Point.Round(new PointF(x, y)), c); }

        /// <summary>
        /// The caption strip is the bottom 18 pixels of the preview, inset 4 px on each side, and
        /// long captions are cut with an ellipsis. This is why each painter's drawing box stops
        /// about 30 px above the bottom.
        /// </summary>
        private static void Cap(Graphics g, Rectangle r, string t)
        { TextRenderer.DrawText(g, t, DtPalette.F, new Rectangle(r.X + 4, r.Bottom - 18, r.Width - 8, 16),
              DtPalette.Dim, TextFormatFlags.EndEllipsis); }

        // Kích thước: đường + gạch hai đầu + số.
        private static void Dim(Graphics g, PointF a, PointF b, string t, bool vertical)
        {
            // The line and its end ticks use Ink at alpha 160. Each tick is 6 px long and crosses
            // the line: a vertical dimension gets horizontal ticks, and a horizontal one gets
            // vertical ticks.
            using (Pen p = new Pen(Color.FromArgb(160, Ink), 1))
            {
                g.DrawLine(p, a, b);
                if (vertical) { g.DrawLine(p, a.X - 3, a.Y, a.X + 3, a.Y); g.DrawLine(p, b.X - 3, b.Y, b.X + 3, b.Y); }
                else { g.DrawLine(p, a.X, a.Y - 3, a.X, a.Y + 3); g.DrawLine(p, b.X, b.Y - 3, b.X, b.Y + 3); }
            }
            using (SolidBrush br = new SolidBrush(DtPalette.Dim))
            {
                // A horizontal label is centred above the line, with the bottom of the text at
                // a.Y. A vertical label is rotated -90° about a point 2 px left of the midpoint,
                // so it reads bottom to top along the line. Save and Restore keep that rotation
                // from affecting later drawing.
                SizeF sz = g.MeasureString(t, DtPalette.F);
                if (!vertical) g.DrawString(t, DtPalette.F, br, (a.X + b.X) / 2 - sz.Width / 2, a.Y - sz.Height);
                else { var st = g.Save(); g.TranslateTransform(a.X - 2, (a.Y + b.Y) / 2);
                       g.RotateTransform(-90); g.DrawString(t, DtPalette.F, br, -sz.Width / 2, -sz.Height);
                       g.Restore(st); }
            }
        }

        // Khớp toạ độ thật (mm) vào khung hình: giữ tỉ lệ, căn giữa, trục Y hướng lên.
        private class Fit
        {
            /// <summary>
            /// K is pixels per millimetre. Ox and Oy are the pixel position of the world point (x0,
            /// y0).
            /// </summary>
            public float K, Ox, Oy; private double x0, y0;
            /// <summary>
            /// Width and height are clamped to at least 1 mm, so an empty range cannot divide by
            /// zero. K is the smaller axis ratio, so the whole range fits, and the spare space on
            /// the other axis is split equally. Example: a 400×200 px box for 4400×3400 mm gives K
            /// = min(0.0909, 0.0588) = 0.0588. The drawing is then 258.8 px wide, so Ox = r.X +
            /// 70.6, and Oy = r.Bottom.
            /// </summary>
            public Fit(RectangleF r, double wx0, double wy0, double wx1, double wy1)
            { x0 = wx0; y0 = wy0; double w = Math.Max(1, wx1 - wx0), h = Math.Max(1, wy1 - wy0);
              K = (float)Math.Min(r.Width / w, r.Height / h);
              Ox = r.X + (r.Width - (float)w * K) / 2; Oy = r.Bottom - (r.Height - (float)h * K) / 2; }
            /// <summary>
            /// y is subtracted because screen Y grows downward. World y0 lands on the box's bottom
            /// margin line, and larger y moves up the screen.
            /// </summary>
            public PointF P(double x, double y) { return new PointF(Ox + (float)(x - x0) * K, Oy - (float)(y - y0) * K); }
            /// <summary>
            /// The corners may be given in any order. The min-x/max-y corner becomes the pixel
            /// top-left and the max-x/min-y corner the bottom-right, so width and height are never
            /// negative.
            /// </summary>
            public RectangleF R(double xa, double ya, double xb, double yb)
            { PointF p1 = P(Math.Min(xa, xb), Math.Max(ya, yb)), p2 = P(Math.Max(xa, xb), Math.Min(ya, yb));
              return new RectangleF(p1.X, p1.Y, p2.X - p1.X, p2.Y - p1.Y); }
        }

        // Lát sàn: phòng mẫu 4m x 3m, kẻ viên theo kiểu lát, góc xoay và điểm bắt đầu.
        private static void Floor(Graphics g, Rectangle r, DlgSection s)
        {
            // The kind index chooses which field holds the size text: 2 uses "herb", 1 uses
            // "plank", 3 uses "other" and any other value uses "tile".
            int kind = s.Idx("kind");
            string key = kind == 2 ? "herb" : kind == 1 ? "plank" : kind == 3 ? "other" : "tile";
            string def = s.Val(key);
            string mat = def;
            // These are the piece sizes used when the text has no valid W×H: 90×450 for kind 2,
            // 120×1200 for kind 1, and 600×600 otherwise, kind 3 included.
            double dw = kind == 2 ? 90 : kind == 1 ? 120 : 600;
            double dh = kind == 2 ? 450 : kind == 1 ? 1200 : 600;
            double[] z = Size(mat, dw, dh), o = { z[0], z[1] };
            // The angle is in degrees. Origin index 1 starts the pattern at the room centre; any
            // other index starts it at corner (0,0). The sample room is fixed at 4000×3000 mm,
            // drawn with a 200 mm margin.
            double ang = N(s, "angle", 0), roomX = 4000, roomY = 3000; bool fromCenter = s.Idx("origin") == 1;
            RectangleF box = new RectangleF(r.X + 10, r.Y + 8, r.Width - 20, r.Height - 30);
            Fit f = new Fit(box, -200, -200, roomX + 200, roomY + 200);
            RectangleF whole = f.R(0, 0, roomX, roomY);
            using (new Region(whole))
            {
                // Clipping to the room lets the pattern lines run far past it while only the part
                // inside stays visible. Save keeps the clip and transform, and both are restored
                // after the pattern is drawn.
                var st = g.Save(); g.SetClip(whole);
                PointF c0 = f.P(fromCenter ? roomX / 2 : 0, fromCenter ? roomY / 2 : 0);
                // The origin moves to the start point and the pattern is rotated by minus the
                // angle. Fit points Y upward, so a positive angle turns the pattern
                // counter-clockwise as seen on screen.
                g.TranslateTransform(c0.X, c0.Y); g.RotateTransform((float)-ang);
                float ww = (float)o[0] * f.K, hh = (float)o[1] * f.K;
                // span is 1.2 times the room diagonal of 5000 mm, so 6000 mm in pixels. Every loop
                // runs from -span to span in the rotated frame, which covers the clipped room for
                // any angle and either start point.
                float span = (float)Math.Sqrt(roomX * roomX + roomY * roomY) * f.K * 1.2f;
                using (Pen p = new Pen(Color.FromArgb(150, Ink), 1))
                {
                    if (kind == 2)
                    {   // xương cá 45°
                        // Herringbone: on a grid stepping twice the piece width, each cell draws
                        // one piece rotated +45° at the cell corner. Its partner is rotated -45°
                        // and placed hh·0.707 to the right and (hh − ww)·0.707 further along y,
                        // forming the zigzag.
                        for (float yy = -span; yy < span; yy += ww * 2)
                            for (float xx = -span; xx < span; xx += ww * 2)
                            {
                                var m1 = new Matrix(); m1.Translate(xx, yy); m1.Rotate(45);
                                PointF[] q1 = { new PointF(0, 0), new PointF(hh, 0), new PointF(hh, ww), new PointF(0, ww) };
                                m1.TransformPoints(q1); g.DrawPolygon(p, q1);
                                var m2 = new Matrix(); m2.Translate(xx + hh * 0.707f, yy + hh * 0.707f - ww * 0.707f); m2.Rotate(-45);
                                PointF[] q2 = { new PointF(0, 0), new PointF(hh, 0), new PointF(hh, ww), new PointF(0, ww) };
                                m2.TransformPoints(q2); g.DrawPolygon(p, q2);
                            }
                    }
                    else if (kind == 1 || (ww < hh * 0.5f) || (hh < ww * 0.5f))
                    {   // sàn/gỗ hoặc ô lệch: xếp so le 50%
                        // The running-bond branch is taken for planks and for any piece at least
                        // twice as long as it is wide. Rows are as tall as the short side, joints
                        // fall every long side, and odd rows shift by half a piece. Example,
                        // 600×90: rows are 90 tall, with joints at 0, 600, … and then 300, 900, ….
                        // The order of the numbers in the text makes no difference here.
                        float wide = Math.Max(ww, hh), narrow = Math.Min(ww, hh);
                        int row = 0;
                        for (float yy = -span; yy < span; yy += narrow, row++)
                        {
                            g.DrawLine(p, -span, yy, span, yy);
                            float off = row % 2 == 0 ? 0 : wide / 2;
                            for (float xx = -span + off; xx < span; xx += wide) g.DrawLine(p, xx, yy, xx, yy + narrow);
                        }
                    }
                    else
                    {   // cân: xếp ô vuông, mép xuất phát theo hộp thoại
                        // Near-square pieces are laid on a grid that starts a whole number of
                        // pieces back from the origin, so a joint passes through the start corner.
                        // With a centre start the grid shifts by half a piece, so the room centre
                        // falls in the middle of a tile.
                        float sx = -(float)Math.Ceiling(span / ww) * ww - (fromCenter ? ww / 2 : 0),
                              sy = -(float)Math.Ceiling(span / hh) * hh - (fromCenter ? hh / 2 : 0);
                        for (float xx = sx; xx < span; xx += ww) g.DrawLine(p, xx, -span, xx, span);
                        for (float yy = sy; yy < span; yy += hh) g.DrawLine(p, -span, yy, span, yy);
                    }
                }
                g.Restore(st);
            }
            // The room outline is drawn after the restore, so it sits on top of the pattern and is
            // not clipped.
            using (Pen edge = new Pen(Ink, 2)) g.DrawRectangle(edge, whole.X, whole.Y, whole.Width, whole.Height);
            PointF start = f.P(fromCenter ? roomX / 2 : 0, fromCenter ? roomY / 2 : 0);
            using (SolidBrush dot = new SolidBrush(Warm)) g.FillEllipse(dot, start.X - 4, start.Y - 4, 8, 8);
            Text(g, fromCenter ? "bắt đầu: tâm phòng" : "bắt đầu: điểm chọn", start.X + 6, start.Y - (fromCenter ? 8 : 18), Warm);
            // The angle is shown only when its size exceeds 0.01°, formatted to at most one
            // decimal. The waste field is shown exactly as entered, followed by a percent sign.
            Cap(g, r, mat + (Math.Abs(ang) > .01 ? " · góc " + ang.ToString("0.#", CultureInfo.InvariantCulture) + "°" : "")
                      + " · hao hụt " + s.Val("waste") + "%");
        }

        // Trần: bên trái mặt bằng (giật cấp có hắt sáng, hoặc lưới khung 600 căn giữa phòng),
        // bên phải mặt cắt cao độ.
        private static void Ceil(Graphics g, Rectangle r, DlgSection s)
        {
            // Kind 1 is a stepped ceiling with a cove and kind 2 is an exposed 600 mm grid. Any
            // other kind draws only the outline in plan and a flat level in section. Defaults:
            // level 2800, drop 400, step 200, cove 150 wide and 100 high.
            int kind = s.Idx("kind");
            double lvl = N(s, "level", 2800), drop = N(s, "drop", 400), steph = N(s, "steph", 200);
            double covew = N(s, "covew", 150), coveh = N(s, "coveh", 100);
            double roomX = 4000, roomY = 3000;
            // The plan uses the left 58% of the width; the room is 4000×3000 mm with a 150 mm
            // margin.
            RectangleF box = new RectangleF(r.X + 8, r.Y + 8, r.Width * 0.58f - 12, r.Height - 30);
            Fit f = new Fit(box, -150, -150, roomX + 150, roomY + 150);
            RectangleF whole = f.R(0, 0, roomX, roomY);
            using (Pen edge = new Pen(Ink, 2)) g.DrawRectangle(edge, whole.X, whole.Y, whole.Width, whole.Height);
            using (Pen acc = new Pen(Acc, 1.2f))
            {
                if (kind == 1)
                {
                    RectangleF drop1 = f.R(drop, drop, roomX - drop, roomY - drop);
                    g.DrawRectangle(acc, drop1.X, drop1.Y, drop1.Width, drop1.Height);
                    if (covew > 0)
                    {
                        using (Pen ch = new Pen(Warm, 1) { DashStyle = DashStyle.Dash })
                        { RectangleF ch1 = f.R(drop - covew, drop - covew, roomX - drop + covew, roomY - drop + covew);
                          g.DrawRectangle(ch, ch1.X, ch1.Y, ch1.Width, ch1.Height); }
                    }
                    // This horizontal dimension runs from the left wall to the step at mid-depth
                    // and labels the drop.
                    Dim(g, f.P(0, roomY / 2), f.P(drop, roomY / 2), Math.Round(drop).ToString(CultureInfo.InvariantCulture), false);
                }
                else if (kind == 2)
                {   // khung nổi căn GIỮA phòng
                    // off is the remainder of half the room after whole 600 mm modules, so one
                    // grid line passes through the centre. For 4000: 2000 − 3·600 = 200, giving
                    // lines at 200, 800, … 3800, including 2000. For 3000: 1500 − 2·600 = 300,
                    // giving 300, 900, 1500, 2100, 2700.
                    double off = roomX / 2 - Math.Floor(roomX / 2 / 600) * 600,
                           offy = roomY / 2 - Math.Floor(roomY / 2 / 600) * 600;
                    for (double xx = off; xx < roomX; xx += 600) g.DrawLine(acc, f.P(xx, 0), f.P(xx, roomY));
                    for (double yy = offy; yy < roomY; yy += 600) g.DrawLine(acc, f.P(0, yy), f.P(roomX, yy));
                }
            }

            // Bên phải: mặt cắt — sàn, tường, cao độ trần và giật cấp.
            RectangleF right = new RectangleF(r.X + r.Width * 0.58f + 4, r.Y + 8, r.Width * 0.42f - 14, r.Height - 30);
            // The section is at least 3300 mm tall, and taller when lvl + steph + 300 is larger,
            // so a high step still fits. The x range from −300 to 2000 mm is a strip measured out
            // from the wall at x = 0.
            double sH = Math.Max(lvl + steph + 300, 3300);
            Fit g2 = new Fit(right, -300, -200, 2000, sH + 100);
            using (Pen ink = new Pen(Ink, 2))
            { g.DrawLine(ink, g2.P(-300, 0), g2.P(2000, 0)); g.DrawLine(ink, g2.P(0, 0), g2.P(0, sH)); }
            using (Pen acc = new Pen(Acc, 1.6f))
            {
                if (kind == 1)
                {
                    // The stepped profile is the lower level from the wall to drop, a riser of
                    // steph, then the upper level at lvl + steph. The cove adds a covew lip at lvl
                    // with an upturned edge coveh tall.
                    g.DrawLine(acc, g2.P(0, lvl), g2.P(drop, lvl));
                    g.DrawLine(acc, g2.P(drop, lvl), g2.P(drop, lvl + steph));
                    g.DrawLine(acc, g2.P(drop, lvl + steph), g2.P(2000, lvl + steph));
                    if (covew > 0)
                    {
                        using (Pen ch = new Pen(Warm, 1.2f))
                        { g.DrawLine(ch, g2.P(drop, lvl), g2.P(drop + covew, lvl));
                          g.DrawLine(ch, g2.P(drop + covew, lvl), g2.P(drop + covew, lvl + coveh)); }
                    }
                    Dim(g, g2.P(1900, lvl), g2.P(1900, lvl + steph),
                        Math.Round(steph).ToString(CultureInfo.InvariantCulture), true);
                }
                else g.DrawLine(acc, g2.P(0, lvl), g2.P(2000, lvl));
            }
            // The overall ceiling level is dimensioned from the floor, just left of the wall. The
            // caption shows the kind field's text as it is stored.
            Dim(g, g2.P(-150, 0), g2.P(-150, lvl), Math.Round(lvl).ToString(CultureInfo.InvariantCulture), true);
            Cap(g, r, s.Val("kind"));
        }

        // Ốp tường / len chân tường trên mặt đứng tường mẫu 5m x 3.2m, trừ cửa đi và cửa sổ, tô mờ.
        private static void WallFin(Graphics g, Rectangle r, DlgSection s)
        {
            // Kind 1 is full wall cladding with a default height of 2400; any other kind is
            // skirting with a default of 100. The door is 900 wide at x = 500 and dh tall. The
            // window is 1200 wide at x = 2700 and runs from sill to sill + wh.
            bool ht = s.Idx("kind") == 1;
            double h = N(s, "height", ht ? 2400 : 100);
            double dh = N(s, "dh", 2200), sill = N(s, "sill", 900), wh = N(s, "wh", 1400);
            double wallX = 5000, wallY = 3200;
            double[] z = Size(s.Val("material"), 300, 600);
            // The 34 px left margin holds the height dimension, which is placed at x = −120 mm,
            // outside the fitted range.
            RectangleF box = new RectangleF(r.X + 34, r.Y + 8, r.Width - 44, r.Height - 30);
            Fit f = new Fit(box, 0, -100, wallX, wallY + 100);
            RectangleF wall = f.R(0, 0, wallX, wallY);
            RectangleF doorR = f.R(500, 0, 500 + 900, dh);
            RectangleF winR = f.R(2700, sill, 2700 + 1200, sill + wh);
            // Skirting is drawn at least 60 mm tall so it stays visible, while cladding uses h as
            // entered. The band is also capped at the 3200 mm wall height. The dimension label
            // still shows the entered h.
            double H = ht ? h : Math.Max(h, 60);
            RectangleF fin = f.R(0, 0, wallX, Math.Min(H, wallY));
            // The band minus the door and window openings becomes a region. It is filled
            // translucent so the joint lines and outlines drawn later remain readable.
            using (Region keep = new Region(fin))
            {
                keep.Exclude(doorR); keep.Exclude(winR);
                using (SolidBrush soft = new SolidBrush(Color.FromArgb(60, Soft))) g.FillRegion(soft, keep);
                if (ht)
                {   // chia viên ốp trên tường
                    // The joint grid is clipped to that region, replacing any earlier clip.
                    // Vertical joints fall every long side and horizontal joints every short side,
                    // measured from the wall's bottom-left corner. Because of this, "600x300" and
                    // "300x600" look the same.
                    var st = g.Save(); g.SetClip(keep, CombineMode.Replace);
                    using (Pen p = new Pen(Color.FromArgb(140, Soft), 1))
                    {
                        double gw = Math.Min(z[0], z[1]), gh = Math.Max(z[0], z[1]);
                        for (double xx = 0; xx < wallX; xx += gh) g.DrawLine(p, f.P(xx, 0), f.P(xx, H));
                        for (double yy = 0; yy < H; yy += gw) g.DrawLine(p, f.P(0, yy), f.P(wallX, yy));
                    }
                    g.Restore(st);
                }
            }
            // Outlines come after the fill so their edges are not tinted.
            using (Pen ink = new Pen(Ink, 1.4f)) { g.DrawRectangle(ink, wall.X, wall.Y, wall.Width, wall.Height);
                g.DrawRectangle(ink, doorR.X, doorR.Y, doorR.Width, doorR.Height);
                g.DrawRectangle(ink, winR.X, winR.Y, winR.Width, winR.Height); }
            Dim(g, f.P(-120, 0), f.P(-120, Math.Min(H, wallY)), Math.Round(h).ToString(CultureInfo.InvariantCulture), true);
            Cap(g, r, (ht ? "Ốp tường " : "Len chân tường ") + s.Val("material")
                      + " — trừ ô cửa (cửa đi " + Math.Round(dh) + ", cửa sổ bệ " + Math.Round(sill)
                      + " cao " + Math.Round(wh) + ")");
        }

        // Mặt cắt nhà: các tầng chồng lên nhau, đất/nền, sàn, dầm biên, ô thang, lanh tô, chắn mái, trục.
        private static void Section(Graphics g, Rectangle r, DlgSection s)
        {
            // Every number in the floors text is read as one storey height, and values of 500 or
            // less are dropped. A comma directly between digits counts as a decimal point, so
            // "3600, 3300" gives two storeys but "3600,3300" gives one value of 3600.33.
            List<double> fl = Regex.Matches(s.Val("floors") ?? "", @"\d+(?:[.,]\d+)?").Cast<Match>()
                .Select(m => double.Parse(m.Value.Replace(',', '.'), CultureInfo.InvariantCulture))
                .Where(x => x > 500).ToList();
            // With no usable storey heights, the section shows one 3300 mm storey.
            if (fl.Count == 0) fl.Add(3300);
            double zero = N(s, "zero", 0), ground = N(s, "ground", -450), slab = N(s, "slab", 120),
                beam = N(s, "beam", 400), lintel = N(s, "lintel", 150), parapet = N(s, "parapet", 900), ceilh = N(s, "ceilh", 2700);
            // levTop is the parapet top: zero plus every storey plus the parapet. The frame
            // reaches 700 mm below the lower of ground and zero, 400 mm above levTop, and 900 mm
            // beyond each side of the 8000 mm building.
            double roomX = 8000, levTop = zero + fl.Sum() + parapet;
            RectangleF box = new RectangleF(r.X + 34, r.Y + 8, r.Width - 44, r.Height - 30);
            Fit f = new Fit(box, -900, Math.Min(ground, zero) - 700, roomX + 900, levTop + 400);
            bool concSolid = s.Idx("conc") == 0;
            // Bê tông: tô đặc hoặc gạch chéo theo hộp thoại.
            Action<RectangleF> conc = rc =>
            {
                if (concSolid) using (SolidBrush b = new SolidBrush(Color.FromArgb(160, Ink))) g.FillRectangle(b, rc);
                else using (HatchBrush b = new HatchBrush(HatchStyle.DiagonalCross, Color.FromArgb(160, Ink), Color.Transparent))
                         g.FillRectangle(b, rc);
            };
            using (Pen ink = new Pen(Ink, 1.6f)) g.DrawLine(ink, f.P(-900, ground), f.P(roomX + 900, ground));
            // The earth hatch is a 500 mm band below ground, drawn only when the field is exactly
            // "1".
            if (s.Val("earth") == "1")
                using (HatchBrush h = new HatchBrush(HatchStyle.WideDownwardDiagonal,
                    Color.FromArgb(90, Warm), Color.Transparent))
                    g.FillRectangle(h, f.R(-900, ground - 500, roomX + 900, ground));

            // The loop runs Count + 1 times. Each pass draws the slab whose top is at y, with edge
            // beams under every slab after the first. Passes before the last also draw that
            // storey's contents; the extra pass draws only the roof slab and its beams, then
            // breaks. Example: two 3300 storeys from zero 0 give slabs at 0, 3300 and 6600, with
            // beams at 3300 and 6600.
            double y = zero;
            for (int i = 0; i <= fl.Count; i++)
            {
                conc(f.R(0, y - slab, roomX, y));
                if (beam > 0 && i > 0)
                { conc(f.R(0, y - slab - beam, 220, y - slab)); conc(f.R(roomX - 220, y - slab - beam, roomX, y - slab)); }
                if (i == fl.Count) break;
                double t = fl[i];
                // The walls are 220 mm thick at both ends and rise from the floor to the underside
                // of the next slab (t − slab).
                using (Pen p = new Pen(Ink, 1.2f))
                    foreach (RectangleF w in new[] { f.R(0, y, 220, y + t - slab), f.R(roomX - 220, y, roomX, y + t - slab) })
                        g.DrawRectangle(p, w.X, w.Y, w.Width, w.Height);
                // The central opening is 900 wide and 2200 tall. A 1300 mm concrete lintel sits
                // above it when lintel > 0.
                RectangleF stair = f.R(roomX / 2 - 450, y, roomX / 2 + 450, y + 2200);
                using (Pen p = new Pen(Color.FromArgb(160, Ink), 1)) g.DrawRectangle(p, stair.X, stair.Y, stair.Width, stair.Height);
                if (lintel > 0) conc(f.R(roomX / 2 - 650, y + 2200, roomX / 2 + 650, y + 2200 + lintel));
                if (s.Val("ceil") == "1")
                    using (Pen p = new Pen(Acc, 1) { DashStyle = DashStyle.Dash })
                        g.DrawLine(p, f.P(220, y + ceilh), f.P(roomX - 220, y + ceilh));
                // Each storey height is dimensioned at x = −350, from its floor to the next one.
                PointF d1 = f.P(-350, y), d2 = f.P(-350, y + t);
                Dim(g, d1, d2, Math.Round(t).ToString(CultureInfo.InvariantCulture), true);
                y += t;
            }
            // Parapets 110 mm thick stand on the roof slab at both outer edges. The optional axes
            // run through their centres at 110 and roomX − 110, each with a bubble above levTop.
            if (parapet > 0) { conc(f.R(0, y, 110, y + parapet)); conc(f.R(roomX - 110, y, roomX, y + parapet)); }
            if (s.Val("axes") == "1")
            {
                using (Pen p = new Pen(Color.FromArgb(200, 90, 90), 1) { DashStyle = DashStyle.DashDot })
                    foreach (double x in new[] { 110, roomX - 110 })
                    {
                        g.DrawLine(p, f.P(x, ground - 300), f.P(x, levTop + 100));
                        PointF bub = f.P(x, levTop + 250); g.DrawEllipse(p, bub.X - 6, bub.Y - 6, 12, 12);
                    }
            }
            // Drawn only when ground and zero differ by more than 1 mm. The label is zero −
            // ground, for example 0 − (−450) = 450.
            if (Math.Abs(ground - zero) > 1) Dim(g, f.P(roomX + 400, ground), f.P(roomX + 400, zero),
                Math.Round(zero - ground).ToString(CultureInfo.InvariantCulture), true);
            Cap(g, r, "Mặt cắt " + s.Val("name") + " — " + fl.Count + " tầng, sàn " + Math.Round(slab)
                      + (beam > 0 ? ", dầm " + Math.Round(beam) : "") + (parapet > 0 ? ", chắn mái " + Math.Round(parapet) : "")
                      + ", nền " + Math.Round(ground));
        }

        // Chi tiết: hình mẫu có vùng trích (nét đứt), phóng lên bên phải theo tỉ lệ, kèm ký hiệu tên.
        private static void Detail(Graphics g, Rectangle r, DlgSection s)
        {
            // The detail scale is clamped to at least 1. grow is the drawing scale divided by the
            // detail scale, so DIMSCALE 100 with a 1:25 detail gives 4.
            double scale = Math.Max(1, N(s, "scale", 25));
            double dwg = DwgScale(), grow = dwg / scale;
            RectangleF vbox = new RectangleF(r.X + 8, r.Y + 8, r.Width * 0.45f - 12, r.Height - 30);
            // The left 45% shows a 6000×4500 sample with a vertical line at 3000 and a horizontal
            // line at 2200. The dashed extract at 2400–3700 × 1700–2800 straddles both lines.
            Fit f = new Fit(vbox, 0, 0, 6000, 4500);
            using (Pen p = new Pen(Color.FromArgb(150, Ink), 1))
            { g.DrawRectangle(p, f.R(0, 0, 6000, 4500).X, f.R(0, 0, 6000, 4500).Y,
                f.R(0, 0, 6000, 4500).Width, f.R(0, 0, 6000, 4500).Height);
              g.DrawLine(p, f.P(3000, 0), f.P(3000, 4500)); g.DrawLine(p, f.P(0, 2200), f.P(6000, 2200)); }
            // vùng trích chi tiết
            RectangleF door = f.R(2400, 1700, 3700, 2800);
            using (Pen p = new Pen(Warm, 1.6f) { DashStyle = DashStyle.Dash }) g.DrawRectangle(p, door.X, door.Y, door.Width, door.Height);
            // hình phóng bên phải
            RectangleF sbox = new RectangleF(r.X + r.Width * .50f, r.Y + 12, r.Width * .50f - 12, r.Height - 40);
            // sc fits the extract into the right half while keeping its aspect ratio, and the
            // enlarged view is anchored at the top-left of that half. Each crossing line is
            // re-projected by its pixel offset from the extract's corner times sc, so it lands in
            // the same relative place.
            float sc = (float)Math.Min(sbox.Width / door.Width, sbox.Height / door.Height);
            RectangleF view = new RectangleF(sbox.X, sbox.Y, door.Width * sc, door.Height * sc);
            using (Pen ink = new Pen(Ink, 1.6f))
            { g.DrawRectangle(ink, view.X, view.Y, view.Width, view.Height);
              g.DrawLine(ink, view.X + (f.P(3000, 0).X - door.X) * sc, view.Y, view.X + (f.P(3000, 0).X - door.X) * sc, view.Bottom);
              g.DrawLine(ink, view.X, view.Y + (f.P(0, 2200).Y - door.Y) * sc, view.Right, view.Y + (f.P(0, 2200).Y - door.Y) * sc); }
            // mũi tên nối vùng trích sang hình phóng
            using (Pen p = new Pen(Color.FromArgb(160, Warm), 1) { EndCap = LineCap.ArrowAnchor })
                g.DrawLine(p, door.Right + 2, door.Y + door.Height / 2, view.X - 4, view.Y + view.Height / 2);
            // A 20 px circle at the view's top-right holds the detail name, drawn centred in the
            // bold font.
            PointF m = new PointF(view.Right - 14, view.Y + 4);
            using (Pen p = new Pen(Ink, 1)) g.DrawEllipse(p, m.X - 10, m.Y, 20, 20);
            TextRenderer.DrawText(g, s.Val("name"), DtPalette.FB, new Rectangle((int)m.X - 10, (int)m.Y, 20, 20),
                DtPalette.Fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // The drawing-scale part of the caption appears only when dwg > 1.
            Cap(g, r, "Chi tiết " + s.Val("name") + " — TL 1:" + Math.Round(scale)
                      + (dwg > 1 ? " (bản vẽ 1:" + Math.Round(dwg) + " → phóng " + grow.ToString("0.##", CultureInfo.InvariantCulture) + " lần)" : ""));
        }
        /// <summary>
        /// Reads AutoCAD's DIMSCALE system variable. A non-positive value, or any exception while
        /// reading or converting it, yields 100.
        /// </summary>
        private static double DwgScale()
        { try { double d = Convert.ToDouble(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("DIMSCALE"),
              CultureInfo.InvariantCulture); return d > 0 ? d : 100; } catch { return 100; } }

        // Nhà vệ sinh trên mặt bằng: phòng, vùng lề, bồn cầu, buồng, gương, hướng dốc (+ mặt cắt nếu chọn).
        private static void Wc(Graphics g, Rectangle r, DlgSection s)
        {
            // margin is the clearance drawn dashed around a fixed 2400×1800 mm room. Turning
            // sections on gives the plan only the left half of the width.
            double margin = N(s, "margin", 400);
            double roomX = 2400, roomY = 1800;
            double storey = N(s, "storey", 3300), slab = N(s, "slab", 120), tileh = N(s, "tileh", 0),
                ceilh = N(s, "ceilh", 2700), level = N(s, "level", -50);
            bool sections = s.Val("sections") == "1";
            RectangleF box = new RectangleF(r.X + 8, r.Y + 8, (sections ? r.Width * 0.5f : r.Width) - 12, r.Height - 30);
            Fit f = new Fit(box, -margin - 200, -margin - 200, roomX + margin + 200, roomY + margin + 200);
            using (Pen p = new Pen(Color.FromArgb(140, Warm), 1) { DashStyle = DashStyle.Dash })
            { RectangleF hm = f.R(-margin, -margin, roomX + margin, roomY + margin);
              g.DrawRectangle(p, hm.X, hm.Y, hm.Width, hm.Height); }
            using (Pen ink = new Pen(Ink, 2))
            { RectangleF room = f.R(0, 0, roomX, roomY); g.DrawRectangle(ink, room.X, room.Y, room.Width, room.Height); }
            using (Pen p = new Pen(Color.FromArgb(180, Ink), 1))
            {
                // Fixtures sit at fixed spots. The bowl is against the wall at y = roomY, drawn at
                // 80% of its box height. A 600×480 cubicle is at that wall's right end, and a
                // dashed 900×900 mirror is at the corner x = roomX, y = 0.
                RectangleF bowl = f.R(200, roomY - 700, 600, roomY); g.DrawEllipse(p, bowl.X, bowl.Y, bowl.Width, bowl.Height * .8f);
                RectangleF boo = f.R(roomX - 700, roomY - 480, roomX - 100, roomY); g.DrawRectangle(p, boo.X, boo.Y, boo.Width, boo.Height);
                RectangleF mir = f.R(roomX - 900, 0, roomX, 900);
                using (Pen m = new Pen(Acc, 1) { DashStyle = DashStyle.Dash }) g.DrawRectangle(m, mir.X, mir.Y, mir.Width, mir.Height);
            }
            // A 50 px arrow at the room centre marks the fall, with the slope text just below it.
            PointF dr = f.P(roomX / 2, roomY / 2); using (Pen p = new Pen(Acc, 1.4f) { EndCap = LineCap.ArrowAnchor })
                g.DrawLine(p, dr.X - 25, dr.Y, dr.X + 25, dr.Y);
            Text(g, s.Val("slope"), dr.X - 22, dr.Y + 2, Acc);
            if (sections)
            {
                using (Pen c = new Pen(Color.FromArgb(200, 90, 90), 1.2f) { DashStyle = DashStyle.DashDot })
                {
                    // đường cắt + số hiệu, đặt phía theo hướng nhìn
                    g.DrawLine(c, f.P(-margin, roomY / 2), f.P(roomX + margin, roomY / 2));
                    // Cut 1 crosses at mid-depth and cut 2 at a third of the width. dir1 index 0
                    // puts label "1" above its line, otherwise below. dir2 index 0 puts "2" to the
                    // left, otherwise to the right.
                    g.DrawLine(c, f.P(roomX / 3.0, -margin), f.P(roomX / 3.0, roomY + margin));
                    PointF t1 = f.P(-margin, roomY / 2); Text(g, "1", t1.X - 10, t1.Y - (s.Idx("dir1") == 0 ? 16 : -2), Color.FromArgb(200, 90, 90));
                    PointF t2 = f.P(roomX / 3.0, roomY + margin); Text(g, "2", t2.X + (s.Idx("dir2") == 0 ? -12 : 3), t2.Y - 14, Color.FromArgb(200, 90, 90));
                }
                // mặt cắt 1 bên phải
                RectangleF sb = new RectangleF(r.X + r.Width * .5f + 4, r.Y + 8, r.Width * .5f - 14, r.Height - 30);
                // Section 1 spans from −slab − 200 up to storey + 150. The structural floor slab
                // lies below 0, and the upper slab runs from storey − slab to storey.
                Fit cut = new Fit(sb, -200, -slab - 200, roomX + 200, storey + 150);
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(160, Ink)))
                { g.FillRectangle(fill, cut.R(-200, -slab, roomX + 200, 0));
                  g.FillRectangle(fill, cut.R(-200, storey - slab, roomX + 200, storey)); }
                // Tiling runs from the finished level up to tileh, or up to the ceiling when tileh
                // is 0 or less. tileh defaults to 0.
                double tileTop = tileh > 0 ? tileh : ceilh;
                using (SolidBrush soft = new SolidBrush(Color.FromArgb(60, Soft))) g.FillRectangle(soft, cut.R(0, level, roomX, tileTop));
                // tường hai bên vẽ sau lớp ốp để không bị che mép
                using (Pen ink = new Pen(Ink, 1.2f)) { RectangleF w = cut.R(0, level, roomX, storey - slab);
                    // Only the two side lines of the wall rectangle are drawn, from the finished
                    // level up to the underside of the upper slab.
                    g.DrawLine(ink, w.X, w.Y, w.X, w.Bottom); g.DrawLine(ink, w.Right, w.Y, w.Right, w.Bottom); }
                using (Pen acc = new Pen(Acc, 1.4f)) g.DrawLine(acc, cut.P(0, ceilh), cut.P(roomX, ceilh));
                // Ceiling height is measured from the structural top at 0, while the tiling
                // dimension starts at the finished level.
                Dim(g, cut.P(roomX + 100, 0), cut.P(roomX + 100, ceilh), Math.Round(ceilh).ToString(CultureInfo.InvariantCulture), true);
                Dim(g, cut.P(-100, level), cut.P(-100, tileTop), tileh > 0 ? Math.Round(tileh).ToString(CultureInfo.InvariantCulture) : "tới trần", true);
            }
            // The scale and tile fields appear in the caption exactly as entered.
            Cap(g, r, "Chi tiết " + s.Val("name") + " TL 1:" + s.Val("scale") + " — sàn " + Math.Round(level) + ", " + s.Val("tile")
                      + (tileh > 0 ? " cao " + Math.Round(tileh) : " tới trần") + ", trần " + Math.Round(ceilh));
        }
    }
}
