using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace TorvoLia
{
    /// <summary>
    /// Input of the stair generator (StairGen) as the stair form, the Utilities pane, the plan
    /// editor and the structural stair fill it. Lengths in mm. The public fields are the spec
    /// keys: Spec() writes "Name=value;" for each of them and StairShopCmds.ParseSpec reads them
    /// back by name, so a field's name must not change.
    /// </summary>
    public class StairP
    {
        public int Kind = 3;          // index into Kinds
        public int Turn;              // Turns: 0 landing, 1 winders
        public int Dir;               // Dirs: 0 turns left, 1 mirrored (turns right)
        public int View;              // Views
        public int Draw = 2;          // Draws: 0 plan only, 1 section only, 2 both
        public double H = 3600;       // storey height, floor to floor
        public int N = 21;            // risers (odd)
        public double B = 270;        // going of a tread
        public double W = 1000;       // flight width
        public double Land = 1000;    // landing length (straight landing, U-turn landing)
        public double Gap = 150;      // well between the two flights of a U stair
        public int K90 = 3;           // winders in a quarter turn
        public int K180 = 5;          // winders in a half turn
        public double LiftW = 1600, LiftD = 1600, LiftT = 200;   // lift shaft: clear width, depth, wall
        public double Pit;            // lift pit depth
        public double R = 1200;       // spiral: outer radius
        public double R0 = 150;       // spiral: centre post radius
        public double Sweep = 360;    // spiral: turn over one storey, degrees
        public double Cut = 1500;     // plan cut height above the floor
        public double Ang;            // default rotation, degrees
        public double TxtH = 2.5;     // text height, paper mm
        public bool Rail = true, Num = true, Dim = true, Lvl = true;   // handrail, step numbers, flight dims, landing levels
        public int CutFl = 1;         // section through flight number (1-based)
        public string SecName = "1";  // section name: "1" → 1-1
        public int StepMat;           // StepMats: 0 brick steps on the slab, 1 cast with the slab
        public double Ts = 120;       // waist slab / landing / floor slab thickness
        public double Bd = 220, Hd = 300;   // landing / arrival beam width x depth
        public double RailH = 900;    // balustrade height

        public static readonly string[] Kinds = { "Một vế thẳng", "Hai vế thẳng (chiếu nghỉ giữa)", "Hai vế chữ L", "Hai vế chữ U",
            "Ba vế (hai góc vuông)", "Quanh giếng thang máy", "Thang tròn xoắn ốc" };
        public static readonly string[] Turns = { "Chiếu nghỉ", "Bậc quạt" };
        public static readonly string[] Dirs = { "Quay trái", "Quay phải" };
        public static readonly string[] Views = { "Cả thang (không cắt)", "Tầng dưới (cắt ngang thang)", "Tầng giữa (lên + xuống)", "Tầng trên cùng (chỉ xuống)" };
        public static readonly string[] Draws = { "Chỉ mặt bằng", "Chỉ mặt cắt", "Mặt bằng + mặt cắt" };
        public static readonly string[] StepMats = { "Xây gạch trên bản", "BTCT liền bản" };

        /// <summary>Spec string "Kind=3;Turn=0;…;" of every field (also the generator's cache key).</summary>
        public string Spec() { return Write(this); }
        /// <summary>Spec string of a tank, same format (read back by TankCmds.Parse).</summary>
        public static string SpecOf(TankP t) { return Write(t); }

        static string Write(object o)
        {
            var sb = new StringBuilder();
            foreach (FieldInfo f in o.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                object v = f.GetValue(o);
                string s = v is bool ? ((bool)v ? "1" : "0")
                    : v is double ? ((double)v).ToString("R", CultureInfo.InvariantCulture)
                    : v is int ? ((int)v).ToString(CultureInfo.InvariantCulture)
                    // ';' separates entries, so it cannot stay inside a text value.
                    : v is string ? ((string)v).Replace(';', ',')
                    : null;
                if (s != null) sb.Append(f.Name).Append('=').Append(s).Append(';');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Odd riser count for a storey height: the odd count whose riser is nearest 165 mm, at
        /// least 3. 3600 gives 21 (171 mm), 3300 gives 21 (157 mm), 3000 gives 19 (158 mm).
        /// </summary>
        public static int AutoN(double h)
        {
            if (double.IsNaN(h) || h <= 0) return 3;
            int n = (int)Math.Round(h / 165);
            if (n % 2 == 0) n = Math.Abs(h / (n - 1) - 165) <= Math.Abs(h / (n + 1) - 165) ? n - 1 : n + 1;
            return Math.Max(3, n);
        }

        /// <summary>
        /// Copy with every value held in its workable range; each change is added to warn as
        /// "name old → new". The riser count is not made odd here (StairGen.Build does that and
        /// says so), and riser height and 2h + b are judged by Build.
        /// </summary>
        public StairP Checked(List<string> warn)
        {
            var r = (StairP)MemberwiseClone();
            Func<string, double, double, double, double> g = (nm, v, lo, hi) =>
            {
                // NaN becomes the lower limit.
                double c = double.IsNaN(v) ? lo : Math.Max(lo, Math.Min(hi, v));
                if (double.IsNaN(v) || Math.Abs(c - v) > 1e-9)
                    warn.Add(nm + " " + (double.IsNaN(v) ? "?" : v.ToString("0.##", CultureInfo.InvariantCulture)) + " → " + c.ToString("0.##", CultureInfo.InvariantCulture));
                return c;
            };
            r.Kind = (int)g("loại thang", Kind, 0, Kinds.Length - 1);
            r.Turn = (int)g("chỗ quay", Turn, 0, Turns.Length - 1);
            r.Dir = (int)g("chiều quay", Dir, 0, Dirs.Length - 1);
            r.View = (int)g("mặt bằng", View, 0, Views.Length - 1);
            r.Draw = (int)g("vẽ", Draw, 0, Draws.Length - 1);
            r.StepMat = (int)g("bậc", StepMat, 0, StepMats.Length - 1);
            r.H = g("cao tầng", H, 300, 20000);
            r.N = (int)g("số bậc", N, 3, 99);
            r.B = g("mặt bậc", B, 100, 1000);
            r.W = g("bề rộng vế", W, 300, 5000);
            r.Land = g("chiếu nghỉ", Land, 0, 20000);
            r.Gap = g("giếng thang", Gap, 0, 5000);
            r.K90 = (int)g("bậc quạt 90°", K90, 1, 9);
            r.K180 = (int)g("bậc quạt 180°", K180, 1, 15);
            r.LiftW = g("giếng thang máy rộng", LiftW, 600, 6000);
            r.LiftD = g("giếng thang máy sâu", LiftD, 600, 6000);
            r.LiftT = g("tường giếng thang máy", LiftT, 50, 600);
            r.Pit = g("hố PIT", Pit, 0, 5000);
            r.R = g("bán kính ngoài", R, 500, 5000);
            r.R0 = g("bán kính trụ", R0, 20, 2000);
            r.Sweep = g("góc quay", Sweep, 90, 720);
            r.Cut = g("cao mặt cắt", Cut, 0, 20000);
            r.Ang = g("góc xoay", Ang, -360, 360);
            r.TxtH = g("cao chữ", TxtH, 0.5, 20);
            r.CutFl = (int)g("mặt cắt qua vế", CutFl, 1, 9);
            r.Ts = g("bản dày", Ts, 60, 500);
            r.Bd = g("dầm rộng", Bd, 100, 1000);
            r.Hd = g("dầm cao", Hd, 150, 2000);
            r.RailH = g("lan can cao", RailH, 0, 2000);
            // A blank section name goes back to "1" without a note.
            if (string.IsNullOrWhiteSpace(SecName)) r.SecName = "1"; else r.SecName = SecName.Trim();
            return r;
        }
    }
}
