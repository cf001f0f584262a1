using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia {
    /// <summary>
    /// Catalogue of the electrical device symbols: code, name, group, rated wattage,
    /// mounting height and specification.
    /// </summary>
    public class DnSym {
        public string Code;
        public string Name;
        public string Spec;
        public char   Grp;
        public double P;             // rated wattage, W
        public double H;             // mounting height, mm above the floor (0 = ceiling)
        public bool   Wall;          // rides on a wall
        /// <summary>
        /// Not set by the constructor; every symbol starts at 0.9.
        /// </summary>
        public double Cos = 0.9;     // power factor
        public DnSym(string code, string name, char grp, double p, double h, bool wall, string spec) {
            Code = code; Name = name; Grp = grp; P = p; H = h; Wall = wall; Spec = spec;
        }
        /// <summary>
        /// Returns null for an unknown code. Codes must be unique, since only the first match is
        /// found.
        /// </summary>
        public static DnSym Of(string code) { return All.FirstOrDefault(s => s.Code == code); }

        /// <summary>
        /// Groups used: L lighting and fans, K switches, S sockets, E equipment, P panels and
        /// meter. H of 0 means ceiling for most entries.
        /// </summary>
        public static readonly List<DnSym> All = new List<DnSym> {
            new DnSym("DEN_OP",    "Đèn LED ốp trần",                  'L',  24, 0,    false, "LED 24W"),
            new DnSym("DEN_AM",    "Đèn LED âm trần (downlight) Ø110", 'L',   9, 0,    false, "LED 9W, lỗ khoét Ø110"),
            new DnSym("DEN_AM90",  "Đèn LED âm trần (downlight) Ø90",  'L',   7, 0,    false, "LED 7W, lỗ khoét Ø90"),
            new DnSym("DEN_CHUM",  "Đèn chùm trang trí",               'L', 150, 0,    false, "≤150W"),
            new DnSym("DEN_THA",   "Đèn thả bàn ăn",                   'L',  40, 0,    false, "LED 3x12W"),
            new DnSym("DEN_OPCA",  "Đèn ốp trần chống ẩm",             'L',  18, 0,    false, "LED 18W IP44"),
            new DnSym("DEN_GUONG", "Đèn soi gương",                    'L',  12, 2000, true,  "LED 12W"),
            new DnSym("DEN_TUONG", "Đèn tường",                        'L',  12, 2200, true,  "LED 12W IP54"),
            new DnSym("DEN_TUYP",  "Đèn tuýp LED 1,2 m",               'L',  18, 0,    false, "LED T8 18W"),
            new DnSym("QUAT_TRAN", "Quạt trần",                        'L',  75, 0,    false, "75W + hộp số"),
            new DnSym("QUAT_HUT",  "Quạt hút âm trần",                 'L',  30, 0,    false, "30W Ø150"),
            new DnSym("CT1",       "Công tắc 1 hạt",                   'K',   0, 1250, true,  "10A-250V"),
            new DnSym("CT2",       "Công tắc 2 hạt",                   'K',   0, 1250, true,  "10A-250V"),
            new DnSym("CT3",       "Công tắc 3 hạt",                   'K',   0, 1250, true,  "10A-250V"),
            new DnSym("CT_DAO",    "Công tắc đảo chiều (2 chiều)",      'K',   0, 1250, true,  "10A-250V"),
            new DnSym("CT2_DAO",   "Công tắc 2 hạt (1 hạt đảo chiều)",  'K',   0, 1250, true,  "10A-250V"),
            new DnSym("CT3_DAO",   "Công tắc 3 hạt (1 hạt đảo chiều)",  'K',   0, 1250, true,  "10A-250V"),
            new DnSym("CT_BNL",    "Công tắc 2 cực có đèn báo (BNL)",  'K',   0, 1250, true,  "20A-250V"),
            new DnSym("OC",        "Ổ cắm đôi 3 chấu",                 'S', 300, 400,  true,  "16A-250V"),
            new DnSym("OC_CAO",    "Ổ cắm đôi 3 chấu (mặt bếp / bàn)", 'S', 300, 1100, true,  "16A-250V"),
            new DnSym("OC_KN",     "Ổ cắm chống nước có nắp",         'S', 300, 1200, true,  "16A IP44"),
            new DnSym("OC_R",      "Ổ cắm / hộp đấu thiết bị riêng", 'S',   0, 0,    true,  "20A-250V"),
            new DnSym("DH",        "Điều hòa treo tường",              'E',   0, 2400, true,  ""),
            new DnSym("BNL",       "Bình nóng lạnh",                   'E', 2500, 1900, true,  "30L 2,5kW"),
            new DnSym("TD",        "Tủ điện tầng",                     'P',   0, 1500, true,  "tủ âm tường"),
            new DnSym("TDT",       "Tủ điện tổng",                     'P',   0, 1500, true,  "tủ âm tường"),
            new DnSym("CTO",       "Công tơ điện",                     'P',   0, 1800, true,  "1 pha"),
            new DnSym("DNG",       "Dàn nóng điều hòa",                'E',   0, 0,    true,  "giá treo / đặt sàn"),
        };
    }

    /// <summary>One placed device (symbol) of a layer.</summary>
    public class DnDev {
        public string Code = "";
        public string Note = "";      // part label (not for the drawing)
        public string Group = "";     // circuit group the device belongs to
        public string Circuit = "";   // circuit code assigned (HC1, BB, MR…)
        public DnPt P;
        public double Rot;
        public string RoomName = "";
        /// <summary>
        /// -1 means no room, as returned by DnFloor.RoomAt.
        /// </summary>
        public int Room = -1;
        public bool Auto = true;       // generated automatically
        public double Pw;              // rated wattage (filled at build time)
        public double H;               // mounting height above the floor (mm)
        public bool Dedicated;         // own wire all the way from the panel (AC plug, water heater)
        /// <summary>
        /// Must stay stable between redraws for hand edits to be matched back to their device.
        /// </summary>
        public string Key = "";        // identity by item/room, for keeping hand edits across a redraw
        public object Tag;             // source item

        public string Link = "";          // key of the paired load's device
        /// <summary>
        /// -1 means no switch is booked.
        /// </summary>
        public int Owner = -1;            // load devices: index of the switch booked to them
        public string Plan = "";          // named control plan the pairing came from

        /// <summary>Group of the device's symbol ('E' when the code is not in the catalogue).</summary>
        public char Grp {
            get {
                // Looked up on every read, so changing Code changes Grp at once.
                var sym = DnSym.Of(Code);
                return sym != null ? sym.Grp : 'E';
            }
        }

        /// <summary>
        /// Used for debugging text only; the circuit is appended only when one is assigned.
        /// </summary>
        public override string ToString() { return Code + "@" + P + (Circuit != "" ? " " + Circuit : ""); }
    }

    /// <summary>One circuit (before cable sizing).</summary>
    public class DnCircuit {
        public string Code = "";
        public string Name = "";
        public string Kind = "S";    // L = lighting, S = socket, D = dedicated, E = equipment, P = panel
        public System.Collections.Generic.List<DnDev> Devs = new System.Collections.Generic.List<DnDev>();
        /// <summary>
        /// Devices with codes not in the catalogue count as points, since they report group 'E'.
        /// </summary>
        public int Points { get { return Devs.Count(d => d.Grp != 'K'); } }   // devices other than switches
        public double Ks = 1.0;      // demand factor
        public double P;             // running load (Ks applied), W — sizing basis
        public double Ptt;           // connected load, W
        public double Cos = 0.85;
        public double I;             // running current, A
        public double In;            // chosen breaker current, A
        /// <summary>
        /// Defaults to 2.5 mm² until sizing sets it.
        /// </summary>
        public double S = 2.5;       // cable core, mm² (2 conductors)
        public string Cable = "";    // e.g. 2x2.5+1x1.5
        public string Breaker = "";  // e.g. MCB 2P-16A/10kA
        /// <summary>
        /// Same numbering as the panel's PhI and PhP slots.
        /// </summary>
        public int Ph;               // phase the circuit runs on (0/1/2 = L1..L3)
    }

    /// <summary>One distribution panel (1 per floor).</summary>
    public class DnPanel {
        public string Code = "";     // MĐ1…
        public string Floor = "";
        public DnPt P;
        public double Rot;
        public bool Main;            // tổng (main incomer)
        public System.Collections.Generic.List<DnCircuit> Circuits = new System.Collections.Generic.List<DnCircuit>();
        public double Kdt = 1.0;
        public double P0;            // lighting+socket running load
        public double Ptt;           // connected load
        public double I;             // running current
        public double In;
        public double S;
        public bool Three;
        public string Cable = "";    // incomer cable
        public string Breaker = "";
        // load by phase: 0/1/2 = L1..L3; single-phase panels use [0] only.
        public double[] PhI = new double[3];   // running current, A
        /// <summary>
        /// A single-phase panel leaves slots 1 and 2 at zero.
        /// </summary>
        public double[] PhP = new double[3];   // running load, W
        public int Ph;               // phase of this panel (0/1/2 = L1/L2/L3)
    }

    /// <summary>One wire on a plan layer.</summary>
    public class DnWire {
        public System.Collections.Generic.List<DnPt> Pts = new System.Collections.Generic.List<DnPt>();
        /// <summary>
        /// As in AutoCAD polylines, bulge is the tangent of a quarter of the arc's included angle:
        /// 1 is a half circle, and the sign gives the turning side.
        /// </summary>
        public System.Collections.Generic.List<double> Bulge = new System.Collections.Generic.List<double>();  // per segment: bulge of the arc into the next vertex (0 = straight)
        public string Circuit = "";   // circuit code owner (HC1, BB, MR…)
        public string Label = "";     // wire label
        public string Plan = "L";     // source plan of the wire
        public string Layer = "";     // layer name on this floor plan
        public bool Dashed;           // drawn dashed
        // label position override (0,0 = automatic along the principal direction)
        public DnPt LabelAt;
        public double LabelRot = 0;
        public bool Arrow;
    }
}
