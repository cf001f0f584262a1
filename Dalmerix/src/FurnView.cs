using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace TorvoLia
{
    /// <summary>
    /// Khung xem trước lớn cạnh bảng BLV, một cửa sổ dùng chung theo khoá: "furn" = phương án nội thất đang xem
    /// (FurnLive), "mb" / "mbe" = phương án mặt bằng (MbPreview), "kl" = bảng Tổng hợp của file Excel khối lượng
    /// kiến trúc đã xuất. Bật / tắt bằng ô "Hiện khung xem trước" (nhớ trong UiMem).
    /// </summary>
    public static class FurnView
    {
        const string MemKey = "furn_view";
        static Form win;
        static string key;

        public static bool Enabled
        {
            get { string v = UiMem.Get(MemKey); return v != "0"; }
            set { UiMem.Set(MemKey, value ? "1" : "0"); }
        }

        /// <summary>Hiện khung với nội dung của khoá (nếu đang bật).</summary>
        public static void Show(string k)
        {
            if (!Enabled || string.IsNullOrEmpty(k)) return;
            if (k == "furn" && !FurnLive.Active) return;
            Ensure();
            if (key != k)
            {
                key = k;
                foreach (Control c in win.Controls.Cast<Control>().ToList()) { win.Controls.Remove(c); c.Dispose(); }
                win.Controls.Add(Make(k));
            }
            win.Text = Brand.Title(k == "furn" ? "Xem trước nội thất" : k == "kl" ? "Khối lượng kiến trúc" : "Xem trước mặt bằng");
            if (!win.Visible) { Place(); win.Show(); }
            foreach (Control c in win.Controls) c.Invalidate();
        }

        /// <summary>Ẩn khung nếu đang hiện nội dung của khoá này.</summary>
        public static void HideFor(string k) { if (win != null && !win.IsDisposed && key == k) { win.Hide(); } }

        /// <summary>Mở khung nội thất (đầu phiên vnm-furnish có bảng).</summary>
        public static void Open() { Show("furn"); }

        public static void Close()
        {
            if (win == null) return;
            try { if (!win.IsDisposed) { win.Hide(); win.Dispose(); } } catch { }
            win = null; key = null;
        }

        /// <summary>Ảnh PNG phương án nội thất đang xem (bước SNAP: của vnm-furnish "KEYS:").</summary>
        public static void Snap(string png) { SnapLive(png); }

        /// <summary>Ảnh PNG phương án nội thất đang xem, vẽ ngoài màn hình (không cần khung đang mở).</summary>
        public static void SnapLive(string png)
        {
            if (string.IsNullOrEmpty(png)) return;
            try
            {
                using (var bmp = new Bitmap(640, 720))
                using (var g = Graphics.FromImage(bmp))
                {
                    Paint(g, new Rectangle(0, 0, bmp.Width, bmp.Height));
                    bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            catch (Exception ex) { RibbonUi.Log("FurnView snap: " + ex.Message); }
        }

        /// <summary>Ảnh PNG của khung đang hiện (bỏ qua khi khung không hiện).</summary>
        public static void SnapSide(string png)
        {
            if (win == null || win.IsDisposed || !win.Visible || string.IsNullOrEmpty(png)) return;
            try
            {
                Application.DoEvents();
                using (var bmp = new Bitmap(Math.Max(1, win.ClientSize.Width), Math.Max(1, win.ClientSize.Height)))
                {
                    foreach (Control c in win.Controls) UiCmds.Snap(c, bmp, new Rectangle(c.Left, c.Top, c.Width, c.Height));
                    bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            catch (Exception ex) { RibbonUi.Log("FurnView snap side: " + ex.Message); }
        }

        static void Ensure()
        {
            if (win != null && !win.IsDisposed) return;
            win = new Form { FormBorderStyle = FormBorderStyle.SizableToolWindow, ShowInTaskbar = false, TopMost = true,
                StartPosition = FormStartPosition.Manual, Size = new Size(Dpi.Px(520), Dpi.Px(600)), BackColor = DtPalette.PvBg };
            // Đóng bằng nút X chỉ ẩn khung; lần Show sau hiện lại.
            win.FormClosing += (s, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; win.Hide(); } };
            key = null;
        }

        // cạnh trái của màn hình chứa bảng (bảng BLV neo phải)
        static void Place()
        {
            var sc = Screen.PrimaryScreen.WorkingArea;
            win.Location = new Point(Math.Max(sc.Left, sc.Right - Dpi.Px(330) - win.Width - 8), sc.Top + 60);
        }

        static Control Make(string k)
        {
            if (k == "mb" || k == "mbe") return new MbPreview { Dock = DockStyle.Fill };
            if (k == "kl") return KlGrid();
            var c = new View { Dock = DockStyle.Fill };
            Action ch = () => { try { if (c.IsDisposed) return; if (!FurnLive.Active && key == "furn") { win.Hide(); return; } c.Invalidate(); } catch { } };
            FurnLive.Changed += ch;
            c.Disposed += (s, e) => FurnLive.Changed -= ch;
            return c;
        }

        sealed class View : Control
        {
            public View()
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = DtPalette.PvBg;
            }
            protected override void OnPaint(PaintEventArgs e) { FurnView.Paint(e.Graphics, ClientRectangle); }
            protected override void OnMouseClick(MouseEventArgs e)
            {
                base.OnMouseClick(e);
                // bấm vào một món: tô sáng dòng đó trên bảng Nội thất (bấm lại thì bỏ)
                var id = HitId(ClientRectangle, e.Location);
                if (id != null) FurnLive.Select(id);
            }
        }

        // khung vẽ: chừa 70 px trên cho dòng chữ, 16 px lề
        static Func<PointF, PointF> Map(Rectangle rc, RectangleF b)
        {
            float top = 70, m = 16;
            float k = Math.Min((rc.Width - 2 * m) / b.Width, (rc.Height - top - m) / b.Height);
            float ox = rc.Left + (rc.Width - b.Width * k) / 2, oy = rc.Top + top + (rc.Height - top - m - b.Height * k) / 2;
            return p => new PointF(ox + (p.X - b.X) * k, oy + (b.Bottom - p.Y) * k);
        }

        static string HitId(Rectangle rc, Point at)
        {
            var pic = FurnLive.Draw;
            if (pic == null) return null;
            var f = Map(rc, pic.Bounds);
            foreach (var s in pic.Items)
                using (var gp = new GraphicsPath())
                {
                    gp.AddPolygon(s.Box.Select(f).ToArray());
                    if (gp.IsVisible(at)) return s.Id;
                }
            return null;
        }

        /// <summary>Vẽ phương án nội thất hiện tại: tường, cửa, cửa sổ, cạnh hở, các món (màu theo khoá).</summary>
        static void Paint(Graphics g, Rectangle rc)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(DtPalette.PvBg);
            var fg = DtPalette.Fg;
            using (var fb = new Font("Segoe UI", 9.5f, FontStyle.Bold))
            using (var fn = new Font("Segoe UI", 8.5f))
            using (var br = new SolidBrush(fg))
            using (var dim = new SolidBrush(DtPalette.Dim))
            {
                if (!FurnLive.Active) { g.DrawString("Chưa có phòng đang bố trí nội thất (vnm-furnish).", fn, dim, rc.Left + 12, rc.Top + 12); return; }
                g.DrawString(FurnLive.Title + "   " + FurnLive.Info, fb, br, rc.Left + 10, rc.Top + 6);
                g.DrawString(FurnLive.Desc + (FurnLive.Change != "" ? "\n(" + FurnLive.Change + ")" : ""), fn, dim, new RectangleF(rc.Left + 10, rc.Top + 26, rc.Width - 20, 44));
                var pic = FurnLive.Draw;
                if (pic == null) return;
                var f = Map(rc, pic.Bounds);
                Func<PointF[], PointF[]> P = a => a.Select(f).ToArray();
                using (var pw = new Pen(fg, 2.5f))
                    foreach (var w in pic.Walls) if (w.Length > 1) g.DrawPolygon(pw, P(w));
                using (var pb = new Pen(DtPalette.PvBg, 4f))
                using (var pwin = new Pen(Color.FromArgb(90, 170, 230), 2f))
                using (var pdoor = new Pen(Color.FromArgb(227, 164, 67), 1.5f))
                using (var popen = new Pen(Color.FromArgb(200, 90, 90), 2f) { DashStyle = DashStyle.Dash })
                {
                    foreach (var w in pic.Windows) { var q = P(w); g.DrawLines(pb, q); g.DrawLines(pwin, q); }
                    foreach (var w in pic.Open) { var q = P(w); g.DrawLines(pb, q); g.DrawLines(popen, q); }
                    foreach (var d in pic.Doors) { var q = P(d); if (q.Length == 2) g.DrawLines(pb, q); g.DrawLines(pdoor, q); }
                }
                foreach (var s in pic.Items)
                {
                    var row = FurnLive.Rows.FirstOrDefault(x => x.Id == s.Id);
                    Color c = row != null && row.Pos ? Color.FromArgb(230, 120, 40) : row != null && row.Model ? Color.FromArgb(80, 200, 120) : Color.FromArgb(80, 190, 230);
                    bool sel = FurnLive.Selected != null && FurnLive.Selected == s.Id;
                    using (var fill = new SolidBrush(Color.FromArgb(sel ? 90 : 35, c)))
                        g.FillPolygon(fill, P(s.Box));
                    using (var pl = new Pen(c, sel ? 2f : 1f))
                        foreach (var l in s.Lines) if (l.Length > 1) g.DrawLines(pl, P(l));
                }
            }
        }

        // "kl": bảng Tổng hợp (sheet đầu) của file Excel khối lượng kiến trúc đã xuất cho bản vẽ
        static Control KlGrid()
        {
            var lv = new ListView { Dock = DockStyle.Fill, View = System.Windows.Forms.View.Details, FullRowSelect = true, GridLines = true,
                BackColor = DtPalette.InBg, ForeColor = DtPalette.Fg };
            string f = KlPane.Exported();
            var rows = f != null && File.Exists(f) ? FirstSheet(f) : new List<List<string>>();
            if (rows.Count == 0) { lv.Columns.Add("Khối lượng", 480); lv.Items.Add(f == null ? "Bản vẽ chưa xuất Excel khối lượng kiến trúc (KLKT)." : "Không đọc được " + f); return lv; }
            int nc = rows.Max(r => r.Count);
            for (int i = 0; i < nc; i++) lv.Columns.Add(rows[0].Count > i ? rows[0][i] : "", i == 1 ? 220 : 90);
            foreach (var r in rows.Skip(1)) lv.Items.Add(new ListViewItem(Enumerable.Range(0, nc).Select(i => i < r.Count ? r[i] : "").ToArray()));
            return lv;
        }

        // đọc ô của sheet đầu trong .xlsx (XOld đã đổi chuỗi dùng chung thành chuỗi trong ô), theo thứ tự dòng
        static List<List<string>> FirstSheet(string path)
        {
            var outp = new List<List<string>>();
            var x = XOld.Read(path);
            if (x == null || x.Sheets.Count == 0) return outp;
            foreach (Match row in Regex.Matches(x.Sheets.Values.First().RowsXml, "<row\\b[^>]*>([\\s\\S]*?)</row>"))
            {
                var cells = new List<string>();
                foreach (Match c in Regex.Matches(row.Groups[1].Value, "<c r=\"([A-Z]+)\\d+\"[^>]*?(?:/>|>([\\s\\S]*?)</c>)"))
                {
                    int col = c.Groups[1].Value.Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);
                    while (cells.Count < col - 1) cells.Add("");
                    var v = Regex.Match(c.Groups[2].Value, "<v>([^<]*)</v>");
                    cells.Add(System.Net.WebUtility.HtmlDecode(v.Success ? v.Groups[1].Value
                        : string.Concat(Regex.Matches(c.Groups[2].Value, "<t[^>]*>([^<]*)</t>").Cast<Match>().Select(t => t.Groups[1].Value))));
                }
                outp.Add(cells);
            }
            return outp;
        }
    }
}
