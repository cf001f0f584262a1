/*
 * Paints the current plan from PlanState as a scaled drawing, with floors side by side or a single
 * floor when Only selects one: rooms, walls, openings, stairs, columns, cut lines, labels and a
 * title bar. When editing is available it also draws dimensions and floor heights. Each clickable
 * number's screen box goes into hotR and its parameter into hotP at the same index, and both lists
 * are rebuilt on every paint that has a plan. Mouse handlers hit-test those boxes, highlight the
 * hovered one and, on a click that is not a drag, open PvBoxWin.Edit with ApplyHook. A
 * PlanState.Changed event triggers a repaint until the control is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace TorvoLia
{
    // Bản vẽ phương án — WinForms thuần. Vẽ tại chỗ, tỷ lệ giữ nguyên.
    internal class MbPreview : Control
    {
        /// <summary>
        /// Index of the floor to show alone. Any negative value shows all floors with a 24 px title
        /// bar. A non-negative value out of range still draws every floor but uses the 4 px head
        /// and shows no titles.
        /// </summary>
        public int Only = -1; // xem một tầng, nhãn to
        /// <summary>
        /// Static, so shared by every preview. When null, no dimensions or heights are drawn,
        /// clicks do nothing and TestClick returns false.
        /// </summary>
        public static Func<PvParam, double, string> ApplyHook;
        /// <summary>
        /// Parallel to hotP: entry i of each list describes the same clickable number, so they must
        /// always be added to together.
        /// </summary>
        private readonly List<RectangleF> hotR = new List<RectangleF>();
        private readonly List<PvParam> hotP = new List<PvParam>();
        /// <summary>
        /// Index into hotR of the hovered or last edited box, or -1. It can outlive a repaint,
        /// which is why PaintHots range-checks it.
        /// </summary>
        private int hot = -1;
        /// <summary>
        /// Where the left button went down, so a release can be told apart from a drag.
        /// </summary>
        private Point downAt; private bool down;
        private static readonly Color Amber = Color.FromArgb(227, 164, 67); // "đây là số bấm được, sửa trực tiếp trên bản vẽ"

        public MbPreview()
        {
            // ResizeRedraw matters because the scale is recomputed from Width and Height on every
            // paint.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Phương án + kích thước chạm cùng một mặt vẽ: tách sửa hay tự bố trí thì hình và số phải đổi theo ngay.
            PlanState.Changed += Redraw;
            // PlanState.Changed is static and would otherwise keep calling into this control after
            // it is gone.
            Disposed += (s, e) => PlanState.Changed -= Redraw;
        }
        /// <summary>
        /// Returns the index of the box under the point, or -1. Each box is grown by 4 px for
        /// tolerance, and among overlaps the smallest grown area wins. For example, 30×14 and 60×14
        /// boxes become 38×22=836 and 68×22=1496, so the first is picked.
        /// </summary>
        private int HotAt(Point m)
        {
            int h = -1; float best = float.MaxValue;
            for (int i = 0; i < hotR.Count; i++)
            {
                RectangleF r = hotR[i]; r.Inflate(4f, 4f);
                if (!r.Contains(m)) continue;
                // Chồng nhau thì lấy cái nhỏ hơn (kích thước ghi dồn dày dễ đè nhau)
                float a = r.Width * r.Height; if (a < best) { best = a; h = i; }
            }
            return h;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Cursor, tooltip and repaint change only when the hovered index changes, not on every
            // move.
            int h = HotAt(e.Location);
            if (h != hot)
            {
                hot = h; Cursor = h >= 0 ? Cursors.Hand : Cursors.Default;
                // The tooltip is created on first hover.
                if (tip == null) tip = new ToolTip { InitialDelay = 300 };
                // An empty string clears the tooltip when leaving a number.
                tip.SetToolTip(this, h >= 0 ? hotP[h].Label + " = " + hotP[h].Text + " " + hotP[h].Unit + "\nBấm để sửa" : "");
                Invalidate();
            }
        }
        private ToolTip tip;
        /// <summary>
        /// Only the left button arms a click.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { downAt = e.Location; down = true; } }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!down || e.Button != MouseButtons.Left) return;
            down = false;
            // Manhattan distance in pixels: moving 3 right and 2 down gives 5, which counts as a
            // drag and is ignored.
            if (Math.Abs(e.X - downAt.X) + Math.Abs(e.Y - downAt.Y) > 4) return; // là kéo chuột, không phải bấm
            int h = HotAt(e.Location);
            // Setting hot keeps the edited number highlighted. The box is passed so the editor can
            // be placed at it, and the list holds only this one parameter.
            if (h >= 0 && ApplyHook != null) { hot = h; PvBoxWin.Edit(this, hotR[h], new System.Collections.Generic.List<PvParam> { hotP[h] }, ApplyHook); }
        }

        // Một đoạn kích thước: đường gióng, đường kích thước, chấm 45° và số ghi; số có khoá thì bấm được.
        private void DrawDim(Graphics g, Func<double, double, PointF> P, PgPvDim d, double lotD, Font f, Color col)
        {
            // Lets the rest of the method work in (along, across) terms: A and B run along the
            // measured axis and Pos is the offset across it. Vertical dimensions swap the two
            // coordinates.
            Func<double, double, PointF> q = (u, v) => d.H ? P(u, v) : P(v, u); // H: đằng ngang; đứng: đổi chỗ (x,y)
            // Extension lines start at the lot edge (lotD for horizontal, 0 for vertical) and run
            // 120 past the dimension line, away from the lot. For example, Pos 13000 with lotD
            // 12000 draws them from 12000 to 13120.
            double baseC = d.H ? lotD : 0, outS = d.Pos > baseC ? 120 : -120;
            using (Pen thin = new Pen(Color.FromArgb(200, col), 0.8f))
            {
                foreach (double cc in new[] { d.A, d.B }) g.DrawLine(thin, q(cc, baseC), q(cc, d.Pos + outS)); // đường gióng
                // The dimension line overshoots each extension line by 150 model units.
                g.DrawLine(thin, q(Math.Min(d.A, d.B) - 150, d.Pos), q(Math.Max(d.A, d.B) + 150, d.Pos)); // đường kích thước + chấm 45°
                // The ticks are fixed 4 px screen offsets, so they do not scale with the drawing.
                foreach (double cc in new[] { d.A, d.B }) { PointF s = q(cc, d.Pos); g.DrawLine(thin, s.X - 4, s.Y + 4, s.X + 4, s.Y - 4); }
            }
            // Rounded to whole units with the invariant culture, so the text does not depend on
            // the machine's locale.
            string t = Math.Round(d.Mm).ToString("0", CultureInfo.InvariantCulture);
            SizeF sz = TextRenderer.MeasureText(t, f);
            // Amber marks numbers with a key, which are the only ones that become clickable.
            Color tc = d.Key != null ? Amber : col;
            PointF m = q((d.A + d.B) / 2, d.Pos);
            RectangleF box;
            if (d.H)
            {
                // Horizontal text sits just above the line, centred on its midpoint. The same
                // rectangle becomes the hit box.
                box = new RectangleF(m.X - sz.Width / 2, m.Y - sz.Height - 1, sz.Width, sz.Height);
                TextRenderer.DrawText(g, t, f, Point.Round(box.Location), tc);
            }
            else
            {
                // Vertical text is drawn in a rotated frame 2 px left of the midpoint. After the
                // -90° turn it reads bottom to top, and Far line alignment puts it on the left of
                // the line.
                GraphicsState st = g.Save();
                g.TranslateTransform(m.X - 2, m.Y); g.RotateTransform(-90);
                using (SolidBrush br = new SolidBrush(tc))
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Far })
                    g.DrawString(t, f, br, 0, 0, sf); // dòng văn bản đứng hướng lên
                // Restoring the state keeps later drawing unrotated.
                g.Restore(st);
                // The hit box is the rotated text's screen footprint, with width and height
                // swapped and lying left of the line.
                box = new RectangleF(m.X - 2 - sz.Height, m.Y - sz.Width / 2, sz.Height, sz.Width);
            }
            // Non-keyed dimensions get no hot entry, so hotR and hotP stay aligned.
            if (d.Key != null) { hotR.Add(box); hotP.Add(PlanPvDims.Param(d.Key, d.Label, d.Mm)); }
        }
        private void PaintHots(Graphics g)
        {
            // Every clickable number gets a dotted underline 1.5 px below its box.
            using (Pen p = new Pen(Color.FromArgb(170, Amber), 1f) { DashStyle = DashStyle.Dot })
                foreach (RectangleF r in hotR) g.DrawLine(p, r.Left, r.Bottom + 1.5f, r.Right, r.Bottom + 1.5f);
            // cái đang rê chuột: đóng khung sáng và nền ấm để biết bấm vào cái gì
            if (hot >= 0 && hot < hotR.Count)
            {
                // The hovered box is grown by 3 px, filled with translucent amber and framed.
                RectangleF r = hotR[hot]; r.Inflate(3f, 3f);
                using (SolidBrush b = new SolidBrush(Color.FromArgb(55, Amber))) g.FillRectangle(b, r);
                using (Pen p = new Pen(Amber, 1.2f)) g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
            }
        }
        internal System.Collections.Generic.List<string> TestHots
        {
            // Lists "Key=Text" for each clickable number in paint order, reflecting the last
            // paint.
            get { var o = new System.Collections.Generic.List<string>(); for (int i = 0; i < hotP.Count; i++) o.Add(hotP[i].Key + "=" + hotP[i].Text); return o; }
        }
        /// <summary>Giả lập bấm vào ô số thứ i — dùng cho kiểm tra tự động; mở hộp sửa đúng như khi bấm thật.</summary>
        internal bool TestClick(int i)
        {
            // Returns false for an index outside the last paint's list or when no hook is set.
            if (i < 0 || i >= hotP.Count || ApplyHook == null) return false;
            hot = i;
            PvBoxWin.Edit(this, hotR[i], new System.Collections.Generic.List<PvParam> { hotP[i] }, ApplyHook);
            // Reports whether the editor actually holds a parameter after the call.
            return PvBoxWin.OpenParam != null;
        }

        /// <summary>Xuất bản vẽ ra tệp PNG — soi lỗi đồ hoạ khi dựng bản vẽ.</summary>
        internal void TestPng(string path, int w, int h)
        {
            // Size is set first because OnPaint lays out from Width and Height. Painting into the
            // bitmap also refills the hot lists.
            Size = new Size(w, h);
            using (Bitmap bmp = new Bitmap(w, h)) { using (Graphics g = Graphics.FromImage(bmp)) OnPaint(new PaintEventArgs(g, new Rectangle(0, 0, w, h))); bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png); }
        }
        /// <summary>Thoát AutoCAD giữa lúc bấm vẫn bắn Changed ra bảng điều khiển vừa huỷ — không vẽ trên nó nữa.</summary>
        private void Redraw()
        {
            // Changed may be raised from another thread. BeginInvoke posts the invalidate to the
            // UI thread instead of blocking the caller.
            if (IsDisposed) return;
            if (InvokeRequired) BeginInvoke((Action)Invalidate);
            else Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.Clear(DtPalette.PvBg);
            PgPlan p = PlanState.Current;
            // Height reserved at the top: 24 px for the title bar, 4 px when a single floor is
            // shown.
            int head = Only < 0 ? 24 : 4;
            if (p == null)
            {
                // Message priority when there is no plan: editing mode first, then busy, then
                // PlanState.Why, then the default hint.
                string why = PlanState.Editing ? "Tự bố trí: chưa có bố trí — bấm \"Mở khung kéo thả\"."
                    : PlanState.Busy ? "Đang tính phương án…" : PlanState.Why ?? "Chưa có phương án.\nChọn khung lô và công năng trên bảng Thiết kế.";
                TextRenderer.DrawText(g, why, DtPalette.F, ClientRectangle, DtPalette.Dim, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                return;
            }
            var floors = Only >= 0 && Only < p.Floors.Count ? new List<PgFloor> { p.Floors[Only] } : p.Floors;
            hotR.Clear(); hotP.Clear();
            // Editing needs both the hook and PlanState.Opt, since dimension and height keys are
            // derived from Opt.
            bool editable = ApplyHook != null && PlanState.Opt != null;
            // Pad is added once to each total but also shifted into the origin, so the reserved
            // space ends up on the left and top of the floors.
            double pad = editable ? 1500 : 0; // chỗ cho đoạn ghi ngoài lô
            // pairW is the gap between floors. pairH is room below each floor for its title.
            int n = floors.Count; double pairW = 1500, pairH = 900;
            double totW = n * p.W + (n - 1) * pairW + pad, totH = p.D + pairH + pad;
            float m = 8, availW = Math.Max(10, Width - 2 * m), availH = Math.Max(10, Height - head - 2 * m);
            // One scale for both axes keeps proportions. For example, two 12000-wide floors give
            // totW 25500; with availW 500 that is 0.0196, and if the height ratio is 0.0191, then
            // 0.0191 is used.
            float sc = (float)Math.Min(availW / totW, availH / totH);
            // Centres the total extent in the free area, then moves past the pad.
            float ox = m + (float)(availW - totW * sc) / 2 + (float)(pad * sc);
            float oy = head + m + (float)(availH - totH * sc) / 2 + (float)(pad * sc);
            Color wallCol = DtPalette.Dark ? Color.FromArgb(205, 210, 220) : Color.FromArgb(60, 60, 60);
            // Chỗ tách rời: hiện ngay trên bản vẽ để thấy trước
            var cuts = PlanState.CutsFor(p);
            // Room labels scale with the drawing but are clamped to 6.5–9 pt. At sc 0.02 the raw
            // size is 5.2, so 6.5 is used.
            using (Font sf = new Font(DtPalette.F.FontFamily, Math.Max(6.5f, Math.Min(9f, sc * 260))))
            {
                for (int fi = 0; fi < n; fi++)
                {
                    var fl = floors[fi];
                    // Each floor is shifted right by one lot width plus the gap.
                    double sx = fi * (p.W + pairW);
                    // Maps model coordinates to pixels and flips y, so model y grows upward on
                    // screen.
                    Func<double, double, PointF> P = (x, y) => new PointF(ox + (float)((sx + x) * sc), oy + (float)((p.D - y) * sc));
                    // The top-left pixel comes from (x0, y1) because of the y flip.
                    Func<double, double, double, double, RectangleF> rect = (x0, y0, x1, y1) => { PointF a = P(x0, y1), b = P(x1, y0); return new RectangleF(a.X, a.Y, b.X - a.X, b.Y - a.Y); };
                    // Chữ nhật các phòng + chữ
                    foreach (PgCell c in fl.Cells)
                    {
                        // The fill is chosen by Air first, then by Kind, with a default for every
                        // other kind. Alpha depends on the theme for air and wet rooms.
                        Color fill = c.Air ? Color.FromArgb(DtPalette.Dark ? 60 : 255, 70, 130, 90) : c.Kind == "WC" || c.Kind == "WCR" ? Color.FromArgb(DtPalette.Dark ? 70 : 60, 80, 150, 230) : c.Kind == "THANG" || c.Kind == "TM" ? Color.FromArgb(50, 150, 150, 200) : c.Kind == "COR" || c.Kind == "HALL" ? Color.FromArgb(25, 200, 200, 150) : Color.FromArgb(30, 230, 190, 140);
                        // Air cells use a stronger fixed green in the light theme.
                        if (c.Air && !DtPalette.Dark) fill = Color.FromArgb(40, 70, 160, 90);
                        using (SolidBrush br = new SolidBrush(fill)) g.FillRectangle(br, rect(c.NX0, c.NY0, c.NX1, c.NY1));
                    }
                    // Low walls use a translucent version of the wall colour.
                    using (SolidBrush bw = new SolidBrush(wallCol)) using (SolidBrush bl = new SolidBrush(Color.FromArgb(140, wallCol)))
                        foreach (PgWall w in fl.Walls) g.FillRectangle(w.Low ? bl : bw, rect(w.X0, w.Y0, w.X1, w.Y1));
                    // Lỗ cửa: xoá tường tại chỗ mở, rồi vẽ khung, cánh và nan.
                    using (SolidBrush erase = new SolidBrush(DtPalette.PvBg))
                    using (Pen doorPen = new Pen(Color.FromArgb(230, 130, 80), 1f))
                    using (Pen zigPen = new Pen(Color.FromArgb(90, 170, 255), 1.5f))
                    foreach (PgOpen o in fl.Opens)
                    {
                        // The extra 5 makes the erase rectangle cover the wall edges fully.
                        double hw = o.Width / 2, hd = o.WallT / 2 + 5;
                        var rr = o.AlongX ? rect(o.X - hw, o.Y - hd, o.X + hw, o.Y + hd) : rect(o.X - hd, o.Y - hw, o.X + hd, o.Y + hw);
                        g.FillRectangle(erase, rr);
                        // Kinds SO and SOWC get a frame split into gridN equal parts.
                        if (o.Kind == "SO" || o.Kind == "SOWC") // khung có nan chia theo số cánh
                        {
                            g.DrawRectangle(zigPen, rr.X, rr.Y, rr.Width, rr.Height);
                            int gridN = PlanGen.OpenLeaves(o);
                            for (int z = 1; z < gridN; z++)
                            {
                                // Divider offsets start at -hw. For width 1200 and gridN 3, t is
                                // -200 and 200.
                                double t = -hw + z * o.Width / gridN;
                                if (o.AlongX) g.DrawLine(zigPen, P(o.X + t, o.Y - hd), P(o.X + t, o.Y + hd));
                                else g.DrawLine(zigPen, P(o.X - hd, o.Y + t), P(o.X + hd, o.Y + t));
                            }
                        }
                        else
                        {
                            // Cánh mở: đoạn thẳng từ bản lề đến đầu cánh như ký hiệu cửa trên bản vẽ.
                            int into = o.Into == 0 ? 1 : o.Into; // hướng mở
                            foreach (double[] leaf in PlanGen.OpenLeafSegs(o))
                            {
                                // Each leaf starts at the wall face on the opening side, leaf[0]
                                // along the wall. It extends leaf[1] across the wall, signed by
                                // into.
                                double x0 = o.AlongX ? o.X + leaf[0] : o.X + into * o.WallT / 2, y0 = o.AlongX ? o.Y + into * o.WallT / 2 : o.Y + leaf[0];
                                double x1 = o.AlongX ? x0 : x0 + into * leaf[1], y1 = o.AlongX ? y0 + into * leaf[1] : y0;
                                g.DrawLine(doorPen, P(x0, y0), P(x1, y1));
                            }
                            // Nan chia đều theo số cánh (ít nhất 2 ô).
                            if (PlanGen.OpenPanels(o))
                            {
                                // Leaf counts below 2 are widened: 1 becomes 2, and 0 or less
                                // becomes 4.
                                int gridN = PlanGen.OpenLeaves(o); if (gridN < 2) gridN = gridN == 1 ? 2 : 4;
                                for (int z = 1; z < gridN; z++)
                                {
                                    double t = -hw + z * o.Width / gridN;
                                    if (o.AlongX) g.DrawLine(doorPen, P(o.X + t, o.Y - hd), P(o.X + t, o.Y + hd));
                                    else g.DrawLine(doorPen, P(o.X - hd, o.Y + t), P(o.X + hd, o.Y + t));
                                }
                            }
                            g.DrawRectangle(doorPen, rr.X, rr.Y, rr.Width, rr.Height);
                        }
                    }
                    // Thang
                    var allStairs = new[] { fl.Stair }.Concat(fl.Stairs).Where(x => x != null);
                    foreach (PgStair st in allStairs)
                    {
                        using (Pen grayPen = new Pen(Color.FromArgb(120, 150, 200), 0.8f))
                        using (Pen arrPen = new Pen(Color.FromArgb(230, 90, 80), 1.2f))
                        {
                            // StairLines returns the tread lines and also fills pts with the
                            // walking path used for the arrow.
                            var pts = new List<double[]>();
                            foreach (double[] L in PlanGen.StairLines(st, pts)) g.DrawLine(grayPen, P(L[0], L[1]), P(L[2], L[3]));
                            arrPen.CustomEndCap = new AdjustableArrowCap(3, 4);
                            // The arrow is drawn only when the path has at least two points.
                            if (pts.Count > 1) g.DrawLines(arrPen, pts.Select(t => P(t[0], t[1])).ToArray());
                        }
                    }
                    // Cột
                    using (SolidBrush bc = new SolidBrush(wallCol)) foreach (PgCol c in fl.Cols) g.FillRectangle(bc, rect(c.X0, c.Y0, c.X1, c.Y1));
                    // Chỗ tách rời: gạch chấm kèm mũi tên hướng nhìn và tên
                    using (Pen red = new Pen(Color.FromArgb(230, 120, 40), 1.4f) { DashStyle = DashStyle.DashDot })
                    using (SolidBrush redBr = new SolidBrush(Color.FromArgb(230, 120, 40)))
                    using (Font cf = new Font(DtPalette.F.FontFamily, 7.5f, FontStyle.Bold))
                        foreach (PgCut cu in cuts)
                        {
                            // Cut lines run 400 units past the lot at both ends.
                            PointF s1 = cu.AlongY ? P(cu.Pos, -400) : P(-400, cu.Pos), s2 = cu.AlongY ? P(cu.Pos, p.D + 400) : P(p.W + 400, cu.Pos);
                            g.DrawLine(red, s1, s2);
                            // The arrow vector is 7 px scaled by Look. It is negated for
                            // horizontal cuts because screen y grows downward.
                            float dx = cu.AlongY ? cu.Look * 7f : 0, dy = cu.AlongY ? 0 : -cu.Look * 7f;
                            foreach (PointF end in new[] { s1, s2 })
                            {
                                // The triangle's tip lies 1.6 vectors out, with base corners half
                                // a vector to either side.
                                g.FillPolygon(redBr, new[] { new PointF(end.X + dx * 1.6f, end.Y + dy * 1.6f), new PointF(end.X + dy * 0.5f, end.Y + dx * 0.5f), new PointF(end.X - dy * 0.5f, end.Y - dx * 0.5f) });
                                g.DrawString(cu.Name, cf, redBr, end.X + (cu.AlongY ? -dx * 1.2f - 4f : -12), end.Y + (cu.AlongY ? (end == s1 ? 1 : -12) : -dy * 1.2f - 6));
                            }
                        }
                    // Nhãn phòng
                    foreach (PgCell c in fl.Cells)
                    {
                        // Corridors, stairs, THONG cells and unnamed cells get no label.
                        if (c.Kind == "COR" || c.Kind == "THANG" || c.Kind == "THONG" || c.Name == "") continue;
                        var r = rect(c.NX0, c.NY0, c.NX1, c.NY1);
                        // Cells smaller than 18×12 px on screen are left unlabelled.
                        if (r.Width < 18 || r.Height < 12) continue;
                        // The area line, Area plus Extra to one decimal, appears only for cells
                        // taller than 24 px that are not HALL.
                        string t = c.Name + (r.Height > 24 && c.Kind != "HALL" ? "\n" + (c.Area + c.Extra).ToString("0.0", CultureInfo.InvariantCulture) + " m²" : "");
                        TextRenderer.DrawText(g, t, sf, Rectangle.Round(r), DtPalette.Fg, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                    }
                    // Floor titles appear only in multi-floor mode, placed 120 units below the
                    // lot.
                    if (Only < 0)
                    {
                        PointF ct = P(0, -120);
                        TextRenderer.DrawText(g, fl.Title.Replace("MẶT BẰNG ", ""), DtPalette.F, new Point((int)ct.X, (int)ct.Y), DtPalette.Dim);
                    }
                    // Kích thước + cao độ bấm được, vẽ đè lên các bước trên.
                    if (editable)
                    {
                        // In single-floor mode fi is always 0, so Only supplies the real floor
                        // index for the key.
                        int floorIx = Only >= 0 ? Only : fi;
                        string hKey = PlanPvDims.HeightKey(p, floorIx, PlanState.Opt);
                        // The height text is right-aligned to the lot's right edge below the
                        // floor. It is amber and clickable only when a key exists.
                        if (fl.Height > 0) // cao sàn
                        {
                            string ht = "cao " + Math.Round(fl.Height).ToString("0", CultureInfo.InvariantCulture);
                            var hsz = TextRenderer.MeasureText(ht, DtPalette.F);
                            PointF hp = P(p.W, -120);
                            RectangleF bh = new RectangleF(hp.X - hsz.Width, hp.Y, hsz.Width, hsz.Height);
                            TextRenderer.DrawText(g, ht, DtPalette.F, Point.Round(bh.Location), hKey != null ? Amber : DtPalette.Dim);
                            if (hKey != null) { hotR.Add(bh); hotP.Add(PlanPvDims.Param(hKey, PlanPvDims.HeightLabel(hKey), fl.Height)); }
                        }
                        // Dimensions are drawn only beside the first floor drawn, so they appear
                        // once.
                        if (fi == 0) // kích thước ghi một lần, ở tầng đầu
                            foreach (PgPvDim d in PlanPvDims.For(p, PlanState.Opt)) DrawDim(g, P, d, p.D, DtPalette.F, DtPalette.Dim);
                    }
                }
            }
            // Hot boxes are painted after all floors but before the title bar, so the bar covers
            // any overlap.
            if (editable) PaintHots(g); // dưới tiêu đề: kích thước không đè tên phương án
            if (Only < 0)
            {
                using (SolidBrush hb = new SolidBrush(DtPalette.Head)) g.FillRectangle(hb, 0, 0, Width, head);
                // The plan number is shown 1-based and omitted while editing.
                TextRenderer.DrawText(g, (PlanState.Editing ? "" : $"Phương án {PlanState.Index + 1}/{PlanState.Plans.Count}: ") + p.Summary, DtPalette.FB, new Rectangle(6, 0, Width - 12, head), DtPalette.Fg, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }
            using (Pen pen = new Pen(DtPalette.Line)) g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }
}
