/*
 * Reads the stored stair defaults back from UiMem under keys prefixed with thang_ and turns them
 * into a StairP. Load starts from a fresh StairP and keeps that default for any field whose stored
 * string is absent or unusable, so a partly filled or empty store still yields a complete
 * parameter set. Choice fields are matched against the StairP item lists by text, numbers go
 * through a comma-tolerant invariant parse, and flags are read as "1" or not.
 */
using System;
using System.Globalization;

namespace TorvoLia
{
    /// <summary>Đọc tham số cầu thang mặc định đã lưu trong UiMem (khoá "thang_*").</summary>
    internal static class StairMem
    {
        internal const string M = "thang_";

        /// <summary>
        /// Maps stored item text to its position in items; null, or text not found in the list,
        /// falls back to def.
        /// </summary>
        private static int Idx(string[] items, string v, int def)
        {
            int i = v == null ? -1 : Array.IndexOf(items, v);
            return i < 0 ? def : i;
        }
        private static double D(string k, double def)
        {
            double v;
            string s = UiMem.Get(M + k);
            // A comma becomes a dot before the invariant parse, so "2,5" and "2.5" both give 2.5;
            // absent or unparsable text returns def.
            return s != null && double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : def;
        }
        private static bool Bo(string k, bool def)
        {
            string s = UiMem.Get(M + k);
            // Only the exact string "1" is true, any other stored text is false, and def applies
            // only when the key is absent.
            return s != null ? s == "1" : def;
        }

        public static StairP Load()
        {
            StairP d = new StairP();
            // The section name is trimmed, and blank or whitespace-only text keeps the default.
            string sec = UiMem.Get("thang_secname");
            // The integer fields N, K90, K180 and CutFl are parsed as doubles and rounded half to
            // even, so a stored "20.5" becomes 20 and "21.5" becomes 22.
            return new StairP
            {
                Kind = Idx(StairP.Kinds, UiMem.Get("thang_kind"), d.Kind),
                Turn = Idx(StairP.Turns, UiMem.Get("thang_turn"), d.Turn),
                Dir = Idx(StairP.Dirs, UiMem.Get("thang_dir"), d.Dir),
                View = Idx(StairP.Views, UiMem.Get("thang_view"), d.View),
                Draw = Idx(StairP.Draws, UiMem.Get("thang_draw"), d.Draw),
                StepMat = Idx(StairP.StepMats, UiMem.Get("thang_step"), d.StepMat),
                H = D("h", d.H),
                N = (int)Math.Round(D("n", d.N)),
                B = D("b", d.B),
                W = D("w", d.W),
                Land = D("land", d.Land),
                Gap = D("gap", d.Gap),
                K90 = (int)Math.Round(D("k90", d.K90)),
                K180 = (int)Math.Round(D("k180", d.K180)),
                LiftW = D("lw", d.LiftW),
                LiftD = D("ld", d.LiftD),
                LiftT = D("lt", d.LiftT),
                R = D("r", d.R),
                R0 = D("r0", d.R0),
                Sweep = D("sw", d.Sweep),
                Cut = D("cut", d.Cut),
                Ang = D("ang", d.Ang),
                TxtH = D("tx", d.TxtH),
                CutFl = (int)Math.Round(D("cutfl", d.CutFl)),
                Ts = D("ts", d.Ts),
                Bd = D("bd", d.Bd),
                Hd = D("hd", d.Hd),
                RailH = D("railh", d.RailH),
                SecName = string.IsNullOrWhiteSpace(sec) ? d.SecName : sec.Trim(),
                Rail = Bo("rail", d.Rail),
                Num = Bo("num", d.Num),
                Dim = Bo("dim", d.Dim),
                Lvl = Bo("lvl", d.Lvl)
            };
        }
    }
}
