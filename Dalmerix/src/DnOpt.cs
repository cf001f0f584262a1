using System;
using System.Globalization;
using System.Linq;

namespace TorvoLia {
    /// <summary>User choices of the current drawing.</summary>
    public class DnOpt {
        public bool AutoAC = true;
        public bool AutoHeater = true;
        public bool Hood = true;
        public bool AcPlan = true;      // draw the "BỐ TRÍ ĐIỀU HOÀ" layer
        public bool BedSwitch = true;   // separate switch per bedroom + per exit group
        public bool SocketPerRoom = true; // every habitable room gets sockets
        public double LightGap = 1500;  // typical ceiling-lamp spacing, mm
        public int MaxLight = 12;       // practical cap on lamps per room
        public int MaxSocket = 8;       // practical cap on sockets per room
        public int Tank = 2000;
        public double SocketWire = 4;   // socket circuit wire size, mm²
        public int Downlight = 110;     // downlight cut-out, 110 or 90 mm
        public bool Fan = false;
        public bool HotWater = true;   // draw the hot-water network
        public double Scale = 0;        // current drawing units per metre (0 = ask)
        public int Phase = 0;           // supply of the whole project: 0 = follow the file, 1 = single, 3 = three-phase
        private static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Keys must match the cases in Parse. Numbers use the invariant culture so they read back
        /// the same in any locale.
        /// </summary>
        public string Save() {
            return "ac=" + (AutoAC ? "1" : "0") + ";bnl=" + (AutoHeater ? "1" : "0") + ";fan=" + (Fan ? "1" : "0") + ";hood=" + (Hood ? "1" : "0") +
                   ";gap=" + LightGap.ToString(IC) + ";ml=" + MaxLight + ";ms=" + MaxSocket + ";tank=" + Tank + ";hot=" + (HotWater ? "1" : "0") +
                   ";sc=" + Scale.ToString(IC) + ";acp=" + (AcPlan ? "1" : "0") + ";pnsw=" + (BedSwitch ? "1" : "0") + ";ocp=" + (SocketPerRoom ? "1" : "0") + ";ocw=" + SocketWire.ToString(IC) + ";dl=" + Downlight + ";pha=" + Phase;
        }

        public static DnOpt Parse(string s) {
            var o = new DnOpt();
            if (string.IsNullOrEmpty(s)) return o;
            // An empty string gives all defaults. Unknown keys are ignored.
            foreach (var kv in s.Split(';')) {
                var p = kv.Split('=');
                // A malformed or non-numeric entry is skipped and the default stays. Every value
                // parses as a number, and a flag is on when it is non-zero.
                if (p.Length != 2 || !double.TryParse(p[1], NumberStyles.Float, IC, out var v)) continue;
                switch (p[0].Trim()) {
                    case "ac": o.AutoAC = v != 0; break;
                    case "acp": o.AcPlan = v != 0; break;
                    case "pnsw": o.BedSwitch = v != 0; break;
                    case "ocp": o.SocketPerRoom = v != 0; break;
                    // 100 or more reads as 110; anything else reads as 90.
                    case "dl": o.Downlight = v >= 100 ? 110 : 90; break;
                    // Any value other than 1 or 3 falls back to 0.
                    case "pha": o.Phase = v == 1 ? 1 : (v == 3 ? 3 : 0); break;
                    // Rounds up to the next size in DnCalc.Sizes. Values outside 1.5–10 keep the
                    // default of 4.
                    case "ocw": if (v >= 1.5 && v <= 10) o.SocketWire = DnCalc.Sizes.First(z => z >= v - 1e-6); break;
                    case "bnl": o.AutoHeater = v != 0; break;
                    case "fan": o.Fan = v != 0; break;
                    case "hood": o.Hood = v != 0; break;
                    // Out-of-range values keep the default; fractions are truncated.
                    case "ml": if (v >= 4 && v <= 30) o.MaxLight = (int)v; break;
                    case "gap": if (v >= 800 && v <= 4000) o.LightGap = v; break;
                    case "ms": if (v >= 2 && v <= 20) o.MaxSocket = (int)v; break;
                    // Only a lower bound applies.
                    case "tank": if (v >= 300) o.Tank = (int)v; break;
                    case "hot": o.HotWater = v != 0; break;   // hot-water tube network on/off
                    // Unlike the other options, an out-of-range scale resets to 0 (ask) rather
                    // than keeping the current value.
                    case "sc": o.Scale = v >= 10 && v <= 1000 ? v : 0; break;
                }
            }
            return o;
        }
    }
}
