/*
 * Supplies the editor's shared colours and fonts. Each themed colour property asks Dark on every
 * read, so changing DarkFn changes the palette on the next repaint with nothing cached. The status
 * colours and fonts do not change with the theme. Mod picks a semi-transparent fill for a unit
 * code by testing rules in order.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorvoLia
{
    // Chế độ nền
    internal static class EdTheme
    {
        internal static Func<bool> DarkFn = () => true;
        /// <summary>
        /// If DarkFn throws, dark mode is used, so a failing theme lookup cannot break painting.
        /// </summary>
        internal static bool Dark { get { try { return DarkFn(); } catch { return true; } } }

        internal static Color Bg { get { return Dark ? Color.FromArgb(24, 28, 34) : Color.FromArgb(250, 250, 250); } }
        internal static Color Panel { get { return Dark ? Color.FromArgb(59, 68, 83) : Color.FromArgb(245, 246, 248); } }
        internal static Color Fg { get { return Dark ? Color.FromArgb(232, 234, 238) : Color.FromArgb(30, 30, 30); } }
        internal static Color Dim { get { return Dark ? Color.FromArgb(170, 178, 190) : Color.FromArgb(90, 90, 90); } }
        internal static Color Btn { get { return Dark ? Color.FromArgb(47, 54, 66) : Color.White; } }
        internal static Color Wall { get { return Dark ? Color.FromArgb(205, 210, 220) : Color.FromArgb(60, 60, 60); } }

        internal static readonly Font F = new Font("Segoe UI", 8.5f);
        internal static readonly Font FB = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        internal static readonly Font FS = new Font("Segoe UI", 7.5f);    // font nhỏ
        /// <summary>
        /// These are mutable fields and stay the same in both modes.
        /// </summary>
        internal static Color Err = Color.FromArgb(235, 90, 80);
        internal static Color Warn = Color.FromArgb(230, 140, 60);
        internal static Color Ok = Color.FromArgb(90, 190, 120);
        internal static Color Accent = Color.FromArgb(70, 160, 255);

        /// <summary>
        /// The first argument of each FromArgb is alpha; the first matching rule wins.
        /// </summary>
        internal static Color Mod(string u)  // bán trong suốt theo đơn vị ở
        {
            if (u == null) return Color.FromArgb(100, 150, 150, 160);
            if (u.StartsWith("OD")) return Color.FromArgb(130, 200, 120, 70);
            if (u.StartsWith("OW")) return Color.FromArgb(130, 70, 140, 220);
            // && binds tighter than ||, so this matches "THANG", "TM" or 'T' plus one digit such
            // as "T3". "T12" fails on length.
            if (u == "THANG" || (u.Length == 2 && u[0] == 'T' && char.IsDigit(u[1]) || u == "TM")) return Color.FromArgb(120, 120, 130, 200);
            if (PlanGen.IsAir(u)) return Color.FromArgb(110, 70, 160, 90);
            if (u == "HALL" || u == "COR") return Color.FromArgb(80, 200, 200, 150);
            // Because of the order, "ODPN" takes the OD colour, not this one.
            if (u.StartsWith("PN")) return Color.FromArgb(110, 230, 170, 110);
            if (u == "WC" || u == "WCR") return Color.FromArgb(120, 80, 150, 230);
            if (u.Contains("KHACH") || u == "XE" || u == "GARA") return Color.FromArgb(110, 220, 200, 90);
            if (u.Contains("BEP") || u == "AN") return Color.FromArgb(110, 230, 130, 70);
            if (u == "SHC") return Color.FromArgb(110, 200, 160, 210);
            if (u == "THO") return Color.FromArgb(120, 210, 90, 90);
            // Unmatched codes get the same grey as null.
            return Color.FromArgb(100, 150, 150, 160);
        }
    }
}
