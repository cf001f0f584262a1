/*
 * Holds a roof's settings, stores them as a semicolon-separated key=value string, and turns them
 * into a RoofIn for geometry. Save writes the keys Parse reads. Optional keys are written only
 * when set, so Parse keeps the field defaults for missing, malformed or unknown entries. SetKind
 * resets the slope-related values from RoofIn.Default, and Summary builds a one-line description
 * using Vietnamese labels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TorvoLia {
    public class RoofView {
        public RoofFace Face;
        public RoofWall Gable;
        public List<List<double[]>> Polys = new List<List<double[]>>();
        public List<double[][]> Edges = new List<double[][]>();
        public double Depth;
        public bool Front;
    }

    public class RoofOpt {
        public int Kind = 2;
        public bool Gable;
        public double Pitch = 35, Pitch2 = 70, H2 = 1500, Over = 600, ZWall = 7000;
        public int Struct;        // 0 BTCT, 1 steel truss (kèo)
        public double Dx, Dy;
        public bool Mbtd;
        public double Bfx, Bfy;   // bay front offset
        public bool Ped;
        public bool Below;
        /// <summary>
        /// Fx and Fy are written by Save only when Kind is 4, so other kinds always reload them as
        /// 0 and -1.
        /// </summary>
        public double Fx, Fy = -1; // kind 4: shed fall direction
        public bool NoWalls;      // kind 4: no gable walls
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// Uses the invariant culture so the decimal separator is always '.', which Parse needs to
        /// read the value back; for example 35.0 gives "35" and 1500.25 gives "1500.25".
        /// </summary>
        static string N(double v) { return v.ToString("0.###", IC); }

        public string Save()
        {
            // The bay offset is written only if either component is nonzero, and the flag keys
            // appear only when true.
            return "k=" + Kind + ";g=" + (Gable ? 1 : 0) + ";p=" + N(Pitch) +
                ";p2=" + N(Pitch2) + ";h2=" + N(H2) + ";o=" + N(Over) + ";z=" + N(ZWall) +
                ";s=" + Struct + ";dx=" + N(Dx) + ";dy=" + N(Dy) + (Mbtd ? ";m=1" : "") +
                (Bfx != 0 || Bfy != 0 ? ";bfx=" + N(Bfx) + ";bfy=" + N(Bfy) : "") + (Ped ? ";pd=1" : "") + (Below ? ";lw=1" : "") + (Kind == 4 ? ";fx=" + N(Fx) + ";fy=" + N(Fy) + (NoWalls ? ";nw=1" : "") : "");
        }

        public static RoofOpt Parse(string s)
        {
            RoofOpt r = new RoofOpt();
            if (string.IsNullOrEmpty(s)) return r;
            foreach (string part in s.Split(';')) {
                string[] kv = part.Split('=');
                // Skips any part without exactly one '=', including the empty part left by a
                // trailing ';'.
                if (kv.Length != 2) continue;
                double d;
                // Flags are parsed as numbers too, and a value that fails to parse keeps the
                // default.
                if (!double.TryParse(kv[1], NumberStyles.Float, IC, out d)) continue;
                switch (kv[0].Trim()) {
                    // Truncates and then clamps to 1..4, so "k=7" gives 4, "k=0" gives 1 and
                    // "k=2.9" gives 2.
                    case "k": r.Kind = (int)Math.Max(1, Math.Min(4, (int)d)); break;
                    case "g": r.Gable = d != 0; break;
                    case "p": r.Pitch = d; break;
                    case "p2": r.Pitch2 = d; break;
                    case "h2": r.H2 = d; break;
                    case "o": r.Over = d; break;
                    case "z": r.ZWall = d; break;
                    case "s": r.Struct = (int)d; break;
                    case "dx": r.Dx = d; break;
                    case "dy": r.Dy = d; break;
                    case "m": r.Mbtd = d != 0; break;
                    case "bfx": r.Bfx = d; break;
                    case "bfy": r.Bfy = d; break;
                    case "pd": r.Ped = d != 0; break;
                    case "lw": r.Below = d != 0; break;
                    case "fx": r.Fx = d; break;
                    case "fy": r.Fy = d; break;
                    case "nw": r.NoWalls = d != 0; break;
                }
            }
            return r;
        }

        public RoofIn In(List<RP> wall)
        {
            // Gable is forced off for kinds 3 and 4, and NoWalls counts only for kind 4. The
            // stored fields themselves are left unchanged.
            return new RoofIn {
                Wall = wall, Kind = Kind,
                Gable = Gable && Kind != 3 && Kind != 4,
                Pitch = Pitch, Pitch2 = Pitch2, H2 = H2,
                Over = Over, ZWall = ZWall, BayFront = new RP(Bfx, Bfy),
                ShedFall = new RP(Fx, Fy), NoWalls = Kind == 4 && NoWalls
            };
        }

        public void SetKind(int k)
        {
            // Leaves Gable, ZWall, Struct and the offsets unchanged.
            RoofIn d = RoofIn.Default(k);
            Kind = k;
            Pitch = d.Pitch; Pitch2 = d.Pitch2; H2 = d.H2; Over = d.Over;
        }

        public string Summary()
        {
            // Kind 3 lists Pitch2 before Pitch. ZWall is divided by 1000 before formatting, so
            // 7000 is passed in as 7.
            string h = RoofGeo.KindName(Kind) + (Kind == 3 ? " " + N(Pitch2) + "° / " + N(Pitch) + "°" : Kind == 4 ? " " + N(Pitch) + "°" + (NoWalls ? "" : " + tường thu hồi") : (Gable ? " 2 mái đầu hồi " : " 4 mái ") + N(Pitch) + "°") +
                ", đua " + N(Over) + ", chân mái " + Dwg.FmtElev(ZWall / 1000.0) +
                ", " + (Struct == 1 ? "kèo thép lợp ngói" : "BTCT dán ngói");
            return h;
        }
    }
}
