/*
 * Holds small UI helpers. KtAci turns color index numbers into colors from a 256-entry table built
 * on first use. KtVi looks up display strings in a translation table loaded once from a
 * tab-separated file and logs misses. KtImage paints a list of fill and line commands in those
 * colors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace TorvoLia
{
    // ACI: mau chi so kinh dien cua AutoCAD.
    public static class KtAci
    {
        public static readonly Color Dark = Color.FromArgb(33, 40, 48);
        private static Color[] tab;
        public static Color Of(int c)
        {
            // Negative codes pick fixed colors: -2 the system control color, -16 white, -18 black.
            // Any other negative code, like 0, gives the dark background, and indexes above 255
            // use entry 255.
            if (c < 0) return c == -2 ? SystemColors.Control : c == -16 ? Color.White : c == -18 ? Color.Black : Dark;
            if (c == 0) return Dark;
            if (tab == null) Build();
            return tab[Math.Min(255, c)];
        }
        private static void Build()
        {
            tab = new Color[256];
            tab[0] = Color.Black;
            int[] basic = { 0xFF0000, 0xFFFF00, 0x00FF00, 0x00FFFF, 0x0000FF, 0xFF00FF, 0xFFFFFF, 0x808080, 0xC0C0C0 };
            for (int i = 1; i <= 9; i++) tab[i] = Color.FromArgb((basic[i - 1] >> 16) & 255, (basic[i - 1] >> 8) & 255, basic[i - 1] & 255);
            int[] val = { 255, 165, 127, 76, 38 };
            for (int c = 10; c <= 249; c++)
            {
                // Each run of ten indexes shares one hue, 15 degrees apart. The last digit picks
                // the brightness in pairs, and odd digits halve the saturation. Example: 35 gives
                // hue 30, value 127 and saturation 0.5, which Hsv turns into (127, 95, 64).
                double hue = (c / 10 - 1) * 15.0;
                double v = val[(c % 10) / 2], sat = (c % 2 == 1) ? 0.5 : 1.0;
                tab[c] = Hsv(hue, sat, v);
            }
            int[] gray = { 51, 80, 105, 130, 190, 255 };
            for (int c = 250; c <= 255; c++) tab[c] = Color.FromArgb(gray[c - 250], gray[c - 250], gray[c - 250]);
        }
        /// <summary>
        /// HSV conversion with v already on the 0-255 scale, so r + m and the others are byte
        /// values after rounding.
        /// </summary>
        private static Color Hsv(double h, double s, double v)
        {
            double c = v * s, x = c * (1 - Math.Abs((h / 60.0) % 2 - 1)), m = v - c;
            double r = 0, g = 0, b = 0;
            if (h < 60) { r = c; g = x; } else if (h < 120) { r = x; g = c; } else if (h < 180) { g = c; b = x; }
            else if (h < 240) { g = x; b = c; } else if (h < 300) { r = x; b = c; } else { r = c; b = x; }
            return Color.FromArgb((int)Math.Round(r + m), (int)Math.Round(g + m), (int)Math.Round(b + m));
        }
    }

    // Dich chuoi hien thi sang tieng Viet: VNM_UI_VI.txt, moi dong
    // [tu_khoa] Tab [nghia]. Thieu muc -> ghi vao %TEMP%/VNM_UI_thieu.txt.
    public static class KtVi
    {
        /// <summary>
        /// Must be set before the first call to T, since the table is loaded only once.
        /// </summary>
        public static string Dir;    // thu muc chua VNM_UI_VI.txt
        private static Dictionary<string, string> map;
        private static readonly HashSet<string> missed = new HashSet<string>();
        private static readonly Dictionary<string, string> builtIn = new Dictionary<string, string> {
            { "OK", "Đồng ý" }, { "Cancel", "Hủy" }, { "Help...", "Trợ giúp" }, { "Help", "Trợ giúp" } };
        private static void Load()
        {
            // Built-in entries come first and file lines override them. On a read error, the
            // entries loaded so far remain.
            map = new Dictionary<string, string>(builtIn);
            try
            {
                string p = Dir == null ? null : System.IO.Path.Combine(Dir, "VNM_UI_VI.txt");
                if (p == null || !System.IO.File.Exists(p)) return;
                foreach (string line in System.IO.File.ReadAllLines(p, Encoding.UTF8))
                {
                    // Lines starting with # are comments. The key is the text before the first
                    // tab, and lines with an empty key or value are skipped.
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    int i = line.IndexOf('\t');
                    if (i <= 0) continue;
                    string k = line.Substring(0, i).Trim(), v = line.Substring(i + 1).Trim();
                    if (k != "" && v != "") map[k] = v;
                }
            }
            catch { }
        }
        public static string T(string s)
        {
            // Null becomes "", and an empty string stays empty.
            if (string.IsNullOrEmpty(s)) return s ?? "";
            if (map == null) Load();
            string r;
            if (map.TryGetValue(s, out r)) return r;
            // Thu lai sau khi cat khoang trang va dau hai cham cuoi chuoi.
            string u = s.Trim();
            if (u != s && map.TryGetValue(u, out r)) return r;
            if (u.EndsWith(":") && map.TryGetValue(u.TrimEnd(':').Trim(), out r)) return r + ":";
            // Thu cat theo dau ": " cuoi, roi dau ": " dau tien.
            int i = u.IndexOf(": ", StringComparison.Ordinal);
            if (i > 0)
            {
                // Tries the last ": " first, then the first one, and either half may be translated
                // alone. E.g. with only "Layer" known, "Layer: 0" gives its translation followed
                // by ": 0".
                foreach (int cut in new[] { u.LastIndexOf(": ", StringComparison.Ordinal), i }.Distinct())
                {
                    string a = u.Substring(0, cut), b = u.Substring(cut + 2);
                    string ra, rb; bool ha = map.TryGetValue(a, out ra), hb = map.TryGetValue(b.Trim(), out rb);
                    if (ha || hb) return (ha ? ra : a) + ": " + (hb ? rb : b);
                }
                // When neither half matches, only the part before the last ": " is logged and the
                // original text is returned.
                Miss(u.Substring(0, u.LastIndexOf(": ", StringComparison.Ordinal)));
                return s;
            }
            Miss(u);
            return s;
        }
        // Chi ghi chuoi ASCII co chu cai, moi chuoi mot lan.
        private static void Miss(string s)
        {
            // Each string is logged at most once per process, and write errors are ignored.
            if (s.Length < 2 || !s.Any(char.IsLetter) || s.Any(ch => ch > 127) || missed.Contains(s)) return;
            missed.Add(s);
            try { System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "VNM_UI_thieu.txt"), s + Environment.NewLine, Encoding.UTF8); } catch { }
        }
    }

    // Anh ve tu cac lenh to/ke voi mau ACI: { loai, x1, y1, x2/w, y2/h, mau }.
    public class KtImage : Control
    {
        /// <summary>
        /// Each op needs at least six numbers: kind, x1, y1, x2 or width, y2 or height, and a color
        /// index.
        /// </summary>
        public List<int[]> Ops = new List<int[]>();

        public KtImage()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            foreach (int[] op in Ops)
            {
                Color c = KtAci.Of(op[5]);
                // Kind 1 fills a rectangle; any other kind draws a line.
                if (op[0] == 1)
                {
                    using (var b = new SolidBrush(c)) g.FillRectangle(b, op[1], op[2], op[3], op[4]);
                    continue;
                }
                using (var p = new Pen(c, 1f)) g.DrawLine(p, op[1], op[2], op[3], op[4]);
            }
            // The frame is drawn last so it sits over the ops.
            using (var p = new Pen(Color.FromArgb(70, 80, 92))) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }
}
