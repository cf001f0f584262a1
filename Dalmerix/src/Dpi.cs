using System;
using System.Drawing;

namespace TorvoLia
{
    /// <summary>Quy đổi kích thước giao diện theo DPI màn hình (96 dpi = 100 %).</summary>
    public static class Dpi
    {
        static double k;

        /// <summary>
        /// The screen factor is read once; if the screen cannot be asked, sizes stay unscaled.
        /// </summary>
        static double K
        {
            get
            {
                if (k > 0) return k;
                try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) k = g.DpiX / 96.0; } catch { k = 1; }
                if (k <= 0 || double.IsNaN(k)) k = 1;
                return k;
            }
        }

        public static int Px(int v) { return (int)Math.Round(v * K); }
    }
}
