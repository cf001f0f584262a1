/*
 * Sizes single-phase branch circuits and their panel. Circuit sums device power, applies a demand
 * factor, derives the current, takes the next rating from the Mcb list and the smallest cable
 * whose Iz covers that rating, then builds labels. Panel runs Circuit on each non-"F" branch and
 * then sizes the panel total. Large or forced main panels go through Three, which spreads circuits
 * over phases and fills PhP/PhI for Unbalance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Internal;
namespace TorvoLia
{
    public static class DnCalc
    {
        /// <summary>
        /// Sizes and Iz are parallel: Iz[i] is the current rating paired with cross-section
        /// Sizes[i].
        /// </summary>
        public static readonly double[] Sizes = new[]{1.5,2.5,4,6,10,16,25,35,50,70};
        public static readonly double[] Iz    = new[]{17.5,24,32,41,57,76,101,125,151,192};
        public static readonly double[] Mcb   = new double[]{6,10,16,20,25,32,40,50,63,80,100,125,160,200};

        /// <summary>
        /// Takes the first listed rating at or above max(min, k·i), e.g. i=10, min=16 gives max(16,
        /// 12.5)=16 → 16 A; anything above 200 is capped at 200.
        /// </summary>
        public static double Breaker(double i, double min, double k = 1.25) {
            double ir = Math.Max(min, k * i);
            foreach (double b in Mcb) if (b >= ir - 1e-6) return b;
            return Mcb[Mcb.Length - 1];
        }
        /// <summary>
        /// Returns the first size meeting both the minimum and Iz ≥ inA, e.g. inA=20, min=2.5 → 2.5
        /// (Iz 24); falls back to the largest size.
        /// </summary>
        public static double Cable(double inA, double min) {     // đúng bước, lên ngay khi quá Iz
            for (int i = 0; i < Sizes.Length; i++)
                if (Sizes[i] >= min - 1e-6 && Iz[i] >= inA - 1e-6) return Sizes[i];
            return Sizes[Sizes.Length - 1];
        }
        /// <summary>
        /// Keeps one decimal only for non-integers below 10 (1.5 → "1,5"); other values print as
        /// whole numbers, always with a comma separator.
        /// </summary>
        public static string S(double v) { return v.ToString(v < 10 && v != Math.Floor(v) ? "0.#" : "0",
            CultureInfo.InvariantCulture).Replace('.', ','); }
        /// <summary>
        /// Earth equals the phase size up to 16, otherwise half of it but not below 16: 25 → 16, 70
        /// → 35.
        /// </summary>
        public static double Earth(double s) { return s <= 16 ? s : Math.Max(16, s / 2); }
        public static string CableText(double s, bool xlpe = false) {   // CV hoặc cáp XLPE
            return (xlpe ? "Cu/XLPE/PVC 2x" : "CV 2x") + S(s) + "+E" + S(Earth(s)) + "mm²";
        }
        /// <summary>
        /// 4 sockets → 1.2/√4 = 0.6; 9 or more → 0.4; one or none → 1.
        /// </summary>
        public static double Ks(int sockets) {
            return sockets > 1 ? Math.Max(0.4, Math.Min(1, 1.2 / Math.Sqrt(sockets))) : 1;
        }
        public static double Kdt(int n) {                        // đa thiết bị
            // Steps: up to 3 → 1, 4–5 → 0.9, 6–9 → 0.8, 10 and more → 0.7.
            return n > 3 ? (n > 5 ? (n > 9 ? 0.7 : 0.8) : 0.9) : 1;
        }

        // Tải + dây + aptomat cho 1 nhánh.
        public static void Circuit(DnCircuit c, double sockMin = 4) {
            c.P = c.Devs.Sum(d => d.Pw);
            // Only non-dedicated S-group devices lower the socket factor.
            int nOpen = c.Devs.Count(d => d.Grp == 'S' && !d.Dedicated);
            double imin = 16, smin = 2.5;
            switch (c.Kind) {
                case "L": c.Ks = c.Devs.Count(d => d.Grp == 'L') > 12 ? .9 : 1; c.Cos = .9;
                    imin = 10; smin = 1.5; break;
                case "S": case "W": c.Ks = Ks(nOpen); c.Cos = .85; smin = sockMin; imin = 20; break;
                case "R": c.Ks = 1;
                    bool hasBnl = c.Devs.Any(d => d.Code == "BNL");
                    bool hasBep = c.Devs.Any(d => d.Note.StartsWith("Bếp"));
                    c.Cos = hasBnl ? 1 : (hasBep ? .95 : .85);
                    imin = hasBnl ? 20 : (hasBep ? 25 : (c.P > 1500 ? 20 : 16));
                    smin = (hasBnl || hasBep) ? 4 : 2.5; break;
            }
            // 2000 W at cos 0.85 gives about 10.7 A; for kind "S" Breaker returns 20 A (max of 20
            // and 13.4), and Cable(20, 4) returns 4.
            c.Ptt = c.P * c.Ks; c.I = c.Ptt / (220 * c.Cos);
            c.In = Breaker(c.I, imin);
            c.S = Cable(c.In, smin);
            // Kind "W" or any BNL device switches the label to a 30 mA RCBO.
            bool rcd = c.Kind == "W" || c.Devs.Any(d => d.Code == "BNL");
            c.Breaker = (rcd ? "RCBO 1P+N " : "MCB 1P ") + S(c.In) + "A" + (rcd ? " 30mA" : "");
            c.Cable = CableText(c.S);
        }

        // Bố trí 1 tủ: từng nhánh → đa thiết bị → Iđm.  Main H → phương án 3 pha.
        public static void Panel(DnPanel p, double sockMin = 4, int phase = 1) {
            // "F" circuits are not recomputed, so their Ptt must already be set; they still count
            // toward P0 and Kdt.
            foreach (var c in p.Circuits.Where(x => x.Kind != "F")) Circuit(c, sockMin);
            foreach (var c in p.Circuits) c.Ph = 0;
            p.P0 = p.Circuits.Sum(c => c.Ptt);
            p.Kdt = Kdt(p.Circuits.Count);
            if (p.Main) {
                int lights = p.Circuits.Count(c => c.Kind == "F");
                if (lights >= 3) p.Kdt = Math.Min(p.Kdt, .65);
            }
            p.Ptt = p.P0 * p.Kdt; p.I = p.Ptt / 187;             // 1 pha 220V, cos 0.85
            p.Three = false;
            // k is 1 here, so the panel has no 1.25 margin, only the 40 A or 32 A floor.
            p.In = Breaker(p.I, p.Main ? 40 : 32, 1);
            p.S = Cable(p.In, p.Main ? 10 : 6);
            p.Breaker = "MCB 2P " + S(p.In) + "A";
            p.Cable = CableText(p.S, p.Main);
            // phase 3 forces the three-phase split; phase 0 chooses it only above 11000 W.
            if (p.Main && (phase == 3 || (phase == 0 && p.Ptt > 11000))) Three(p);
        }
        static void Three(DnPanel p) {                           // phương án 3 pha cho tổng H lớn
            p.Three = true;
            var sum = new double[3];
            // Largest load first, each going to the currently lightest phase; on ties the lower
            // phase index wins.
            foreach (var c in p.Circuits.OrderByDescending(x => x.Ptt).ThenBy(x => x.Code)) {
                int m = 0; for (int i = 1; i < 3; i++) if (sum[i] < sum[m] - 1e-6) m = i;
                c.Ph = m + 1; sum[m] += c.Ptt;
            }
            for (int i = 0; i < 3; i++) { p.PhP[i] = sum[i] * p.Kdt; p.PhI[i] = p.PhP[i] / 187; }
            p.I = p.PhI.Max();
            p.In = Breaker(p.I, 32, 1);
            p.S = Cable(p.In, 10);
            p.Breaker = (p.In <= 63 ? "MCB 4P " : "MCCB 4P ") + S(p.In) + "A";
            p.Cable = "Cu/XLPE/PVC 4x" + S(p.S) + "+E" + S(Earth(p.S)) + "mm²";
        }
        public static double Unbalance(DnPanel p) {
            // Relative spread of phase currents, e.g. 30, 20, 25 A → 10/30 ≈ 0.33; all zero gives
            // 0.
            double mx = p.PhI.Max(), mn = p.PhI.Min(); return mx > 0 ? (mx - mn) / mx : 0;
        }
    }

    public class DnElecResult
    {
        public DnFloor F;
        public DnPanel Panel;
        public List<DnDev> Devs = new List<DnDev>();
        public List<DnWire> Wires = new List<DnWire>();
        public List<string> Notes = new List<string>();
    }
}
