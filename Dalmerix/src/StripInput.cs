/*
 * Holds the input parameters for a tank drawing, either a septic tank or an underground water tank
 * depending on Kind, plus the plain containers for its views and results. Defaults builds a
 * parameter set for a kind. Checked returns a clamped copy, leaving the original untouched and
 * logging every value it had to change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using A = Autodesk.AutoCAD.ApplicationServices.Application;

namespace TorvoLia
{
    public class TankP
    {
        /// <summary>
        /// Checked clamps each of these to 0 or 1, matching the two entries in Kinds, Walls and
        /// Layouts.
        /// </summary>
        public int Kind, WallMat, Layout;
        /// <summary>
        /// Number of chambers; Checked allows 2 or 3 for kind 0 and forces 1 for kind 1.
        /// </summary>
        public int Cham = 3;
        public int People = 6;
        public bool Auto = true, Filter = true, Steel;
        public double Q = 50, Days = 1, Months = 12, Vmin = 2;
        public double B = 1000, Hn = 1300, Fb = 300, L1 = 1000, L2 = 600, L3 = 600;
        public double Tw = 220, Tp = 110, Tb = 200, Tc = 100, Tl = 100, Ext = 100, Mh = 500, Din = 110, Dout = 110, Dvent = 60;
        public double Scale = 50, TxtH = 2.5, Zc;
        public string Conc = "B20 (M250)", Mortar = "M75";
        public string Spec() { return StairP.SpecOf(this); }
        public static readonly string[] Kinds = { "Bể phốt (bể tự hoại)", "Bể nước ngầm" };
        public static readonly string[] Walls = { "Gạch đặc xây", "Bê tông cốt thép" };
        public static readonly string[] Layouts = { "Thẳng hàng: chứa → lắng → lọc", "Ngăn chứa lớn + lắng, lọc song song" };
        /// <summary>
        /// Kind 0 keeps the field initializers; only kind 1 overrides them, with one chamber, no
        /// filter, WallMat 1 (reinforced concrete in Walls) and smaller pipes.
        /// </summary>
        public static TankP Defaults(int kind)
        {
            var p = new TankP { Kind = kind };
            if (kind == 1) // bể nước ngầm
            {
                p.Cham = 1;
                p.Q = 150; p.Days = 1; p.Vmin = 2;
                p.B = 1500; p.Hn = 1500; p.Fb = 300; p.L1 = 1200; p.L2 = 1200; p.L3 = 1200; p.Mh = 600;
                p.WallMat = 1; p.Tw = 200; p.Tp = 150; p.Tb = 200; p.Tc = 120;
                p.Din = 32; p.Dout = 40; p.Dvent = 40;
                p.Filter = false;
            }
            return p;
        }
        public TankP Checked(List<string> fixedNames)
        {
            // MemberwiseClone copies every field, so the caller's instance stays unchanged and
            // fields not reassigned below, such as Auto, Filter and Steel, keep their values.
            var r = (TankP)MemberwiseClone();
            // Clamps v into [lo, hi], and NaN becomes lo; any change above 1e-9 is logged as "name
            // old → new", e.g. B = 300 gives "rộng lòng 300 → 500", with NaN shown as "?".
            Func<string, double, double, double, double> g = (nm, v, lo, hi) =>
            {
                var c = double.IsNaN(v) ? lo : Math.Max(lo, Math.Min(hi, v));
                if (Math.Abs(c - v) > 1e-9 || double.IsNaN(v)) fixedNames.Add(nm + " " + (double.IsNaN(v) ? "?" : v.ToString("0.##", CultureInfo.InvariantCulture)) + " → " + c.ToString("0.##", CultureInfo.InvariantCulture));
                return c;
            };
            // Integer fields pass through the double clamp and are truncated back; Kind is clamped
            // first because the chamber rule below reads r.Kind.
            r.Kind = (int)g("loại", Kind, 0, 1);
            // Kind 1 always gets one chamber with no log entry; otherwise Cham is limited to 2..3.
            r.Cham = r.Kind == 1 ? 1 : (int)g("số ngăn", Cham, 2, 3);
            r.People = (int)g("số người", People, 1, 500);
            r.WallMat = (int)g("tường", WallMat, 0, 1);
            r.Layout = (int)g("bố trí", Layout, 0, 1);
            r.Q = g("lưu lượng", Q, 5, 1000); r.Days = g("số ngày", Days, .2, 10);
            r.Months = g("chu kỳ hút", Months, 3, 60); r.Vmin = g("dung tích tối thiểu", Vmin, 0, 500);
            r.B = g("rộng lòng", B, 500, 10000); r.Hn = g("sâu nước", Hn, 600, 6000);
            r.Fb = g("khoảng không", Fb, 100, 2000);
            r.L1 = g("dài ngăn 1", L1, 400, 20000); r.L2 = g("dài ngăn 2", L2, 400, 20000); r.L3 = g("dài ngăn 3", L3, 400, 20000);
            r.Tw = g("tường dày", Tw, 100, 600); r.Tp = g("vách ngăn dày", Tp, 60, 600); r.Tb = g("đáy dày", Tb, 100, 600);
            r.Tc = g("nắp dày", Tc, 60, 400); r.Tl = g("lót dày", Tl, 0, 300); r.Ext = g("đáy mở rộng", Ext, 0, 1000);
            r.Mh = g("nắp thăm", Mh, 300, 1200); r.Din = g("ống vào", Din, 20, 300); r.Dout = g("ống ra", Dout, 20, 300); r.Dvent = g("ống thông hơi", Dvent, 20, 200);
            r.Scale = g("tỉ lệ", Scale, 5, 500); r.Zc = g("cao độ nắp", Zc, -5000, 5000); r.TxtH = g("cao chữ", TxtH, .5, 20);
            // Blank grade strings fall back to the initializer defaults and are not logged.
            if (string.IsNullOrWhiteSpace(Conc)) r.Conc = "B20 (M250)";
            if (string.IsNullOrWhiteSpace(Mortar)) r.Mortar = "M75";
            return r;
        }
    }
    /// <summary>
    /// Container for one drawing view; every list starts empty so builders can append without null
    /// checks.
    /// </summary>
    public class TankView { public string Name; public List<E> Es = new List<E>(); public List<StairDim> Dims = new List<StairDim>(); public double Ox, Oy; public List<Tuple<object, List<List<double[]>>>> Hat = new List<Tuple<object, List<List<double[]>>>>(); public List<Tuple<double, double, string, bool>> Lv = new List<Tuple<double, double, string, bool>>(); public List<Tuple<double[], double[], string[]>> Notes = new List<Tuple<double[], double[], string[]>>(); }
    /// <summary>
    /// Result container for a tank computation; Views, Info, Warn and Ls are created empty, while
    /// Box is left null until assigned.
    /// </summary>
    public class TankOut { public double K, S, V, Vreal, Li, B, Hi; public double[] Box; public bool Side; public List<TankView> Views = new List<TankView>(); public List<string> Info = new List<string>(), Warn = new List<string>(); public List<double> Ls = new List<double>(); }
}
