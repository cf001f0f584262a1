using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia
{
    /// <summary>
    /// Khổ giấy A0–A4 (mm, W × H theo hướng tờ) và hình học khung: lề trái 20, các lề khác 10; khung tên
    /// 180 × 50 ở góc phải dưới, hoặc dải tên dọc cạnh phải rộng TbR / băng tên ở chân cao TbB (Strip).
    /// Tên có hậu tố D là khổ đứng (A4D = A4 đứng).
    /// </summary>
    public class Paper
    {
        public string Name = "A3", Media = "";
        public double W = 420, H = 297, TbR, TbB;

        static readonly double[][] Iso = { new[] { 1189.0, 841 }, new[] { 841.0, 594 }, new[] { 594.0, 420 }, new[] { 420.0, 297 }, new[] { 297.0, 210 } };

        /// <summary>Tên khổ không kể hướng (A4D → A4).</summary>
        public string Size { get { return Portrait ? Name.Substring(0, Name.Length - 1) : Name; } }
        public string Label { get { return Portrait ? Size + " đứng" : Name; } }
        bool Portrait { get { return Name != null && Name.Length > 2 && (Name.EndsWith("D") || Name.EndsWith("d")); } }
        public bool Strip { get { return TbR > 0 || TbB > 0; } }
        // vùng vẽ: trong khung, chừa 5 mm; phía dưới chừa khung tên (không có dải tên)
        public double AX0 { get { return 25; } }
        public double AX1 { get { return W - 15 - (TbR > 0 ? TbR : 0); } }
        public double AY0 { get { return TbB > 0 ? 15 + TbB : TbR > 0 ? 15 : 65; } }
        public double AY1 { get { return H - 15; } }
        /// <summary>Khung tên {x0, y0, x1, y1}; null khi dùng dải / băng tên.</summary>
        public double[] TitleBox { get { return Strip ? null : new[] { W - 190, 10, W - 10, 60.0 }; } }

        static string MediaOf(string iso, double w, double h)
        {
            Func<double, string> f = v => v.ToString("0.00", CultureInfo.InvariantCulture);
            return "ISO_full_bleed_" + iso + "_(" + f(w) + "_x_" + f(h) + "_MM)";
        }

        public static IEnumerable<Paper> All
        {
            get { for (int i = 0; i < Iso.Length; i++) yield return Make("A" + i, Iso[i][0], Iso[i][1]); }
        }

        static Paper Make(string name, double w, double h) { return new Paper { Name = name, W = w, H = h, Media = MediaOf(name, w, h) }; }

        /// <summary>Khổ theo tên (A0..A4, thêm D = khổ đứng); tên lạ lấy A3.</summary>
        public static Paper Of(string name)
        {
            string n = (name ?? "").Trim().ToUpperInvariant();
            bool port = n.Length > 2 && n.EndsWith("D");
            if (port) n = n.Substring(0, n.Length - 1);
            var p = All.FirstOrDefault(q => q.Name == n) ?? Make("A3", 420, 297);
            if (!port) return p;
            return new Paper { Name = p.Name + "D", W = p.H, H = p.W, Media = MediaOf(p.Name, p.H, p.W) };
        }

        /// <summary>
        /// Cặp khổ cho bản vẽ kiến trúc: tờ ngang có dải tên dọc cạnh phải, và tờ đứng cùng cỡ có băng tên ở chân
        /// (cho hình cao hơn rộng).
        /// </summary>
        public static void StripPair(string name, out Paper land, out Paper port)
        {
            var b = Of(name);
            var l = b.W >= b.H ? b : Of(b.Size);
            land = new Paper { Name = l.Name, W = l.W, H = l.H, Media = l.Media, TbR = l.W >= 1100 ? 90 : l.W >= 800 ? 80 : l.W >= 590 ? 65 : l.W >= 400 ? 55 : 45 };
            var pp = Of(l.Name + "D");
            port = new Paper { Name = pp.Name, W = pp.W, H = pp.H, Media = pp.Media, TbB = pp.H >= 590 ? 40 : 32 };
        }
    }
}
