/*
 * Defines the data model for generated house plans. It holds the request (lot size, storey
 * heights, stair, roof and per-level room lists), the generated geometry of cells, walls,
 * openings, stairs and columns per floor, the preview dimension chains, and the edit state. The
 * request round-trips through a semicolon-separated key=value string in which each level is a
 * comma list of tokens. Parse reads that string onto a clone of a default request and ignores or
 * clamps values out of range. Typical builds default level programmes, and TypicalFor resizes them
 * from the lot's buildable depth and net width.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia
{
    // ============================ SINH PHƯƠNG ÁN ======================
    // PgOpt: bộ tham số của yêu cầu (lô đất, kích thước tầng điển hình, tùy chọn).
    // Tách hoàn toàn khỏi phương án (PgPlan): đổi tùy chọn rồi sinh lại, không sửa tay.

    public class PgLevel
    {
        /// <summary>
        /// Room flags of one level; each maps to exactly one token in Save and Parse.
        /// </summary>
        public bool Tum, Living, Kitchen, KitchenSep, Worship, Family, Balcony, Laundry, Store,
                    Terrace, Garden;
        /// <summary>
        /// Parse clamps Beds and Wcs to 0..6 and Park to 0..2; Save writes whatever value is held.
        /// </summary>
        public int Beds = 0, Wcs = 0;
        public bool Ensuite = false;
        public int Park = 0;
        public bool NoEns = false;

        public PgLevel Clone()
        {
            // Every field is a bool or int, so a memberwise copy is already fully independent of
            // the original.
            return (PgLevel)MemberwiseClone();
        }

        // tầng lưu thành chuỗi danh mục, ngăn bằng dấu phẩy
        public string Save()
        {
            // Flags are written in a fixed order and the three counts are always appended, so the
            // string is never empty; the ground level from Typical(3, false) saves as
            // "khach,bep,pn:0,wc:1,xe:1".
            List<string> a = new List<string>();
            if (Tum) a.Add("tum");
            if (Living) a.Add("khach");
            if (Kitchen) a.Add("bep");
            if (KitchenSep) a.Add("beprieng");
            if (Worship) a.Add("tho");
            if (Family) a.Add("shc");
            if (Balcony) a.Add("bancong");
            if (Laundry) a.Add("giat");
            if (Store) a.Add("kho");
            if (Terrace) a.Add("sthuong");
            if (Garden) a.Add("nonbo");
            if (Ensuite) a.Add("khepkin");
            a.Add("pn:" + Beds);
            a.Add("wc:" + Wcs);
            a.Add("xe:" + Park);
            return string.Join(",", a.ToArray());
        }

        public static PgLevel Parse(string s)
        {
            PgLevel l = new PgLevel();
            foreach (string tok in s.Split(','))
            {
                // c is the colon position; n stays 0 when there is no colon or the number fails to
                // parse, so "pn:x" gives Beds = 0.
                int n = 0, c = tok.IndexOf(':');
                if (c > 0) int.TryParse(tok.Substring(c + 1), out n);
                // The key is the text before the colon; unknown or empty tokens (for example from
                // a trailing comma) match no case and are skipped, and tokens are not trimmed.
                switch (c > 0 ? tok.Substring(0, c) : tok)
                {
                    case "tum": l.Tum = true; break;
                    case "khach": l.Living = true; break;
                    case "bep": l.Kitchen = true; break;
                    case "beprieng": l.KitchenSep = true; break;
                    case "tho": l.Worship = true; break;
                    case "shc": l.Family = true; break;
                    case "bancong": l.Balcony = true; break;
                    case "giat": l.Laundry = true; break;
                    case "kho": l.Store = true; break;
                    case "sthuong": l.Terrace = true; break;
                    case "nonbo": l.Garden = true; break;
                    case "khepkin": l.Ensuite = true; break;
                    // Out-of-range counts are clamped rather than rejected: "pn:9" gives 6 and
                    // "pn:-2" gives 0.
                    case "pn": l.Beds = Math.Max(0, Math.Min(6, n)); break;
                    case "wc": l.Wcs = Math.Max(0, Math.Min(6, n)); break;
                    case "xe": l.Park = Math.Max(0, Math.Min(2, n)); break;
                }
            }
            return l;
        }
    }

    public class PgOpt
    {
        /// <summary>
        /// Lengths are in millimetres, as PlanPvDims.Param converts non-height values to metres by
        /// dividing by 1000; the default lot is 5000 by 20000.
        /// </summary>
        public double W = 5000, D = 20000, Front = 0, Rear = 0, H1 = 3600, Hn = 3400;
        public bool Stair = true, Lift = false; public int Well = 0;
        public bool Party = true, Feng = true;
        public double To = 220, Ti = 110; // tường ngoài / trong
        public double Flight = 0;
        public int StairKind = 0; // 0..3
        public int Style = 0; // Mặt tiền: 0 NHIỀU TẦNG — 1 BIỆT THỰ
        public int House = 0; // KIỂU NHÀ: 0 PHỐ — 1 NHÀ BIỆT LẬP
        public double Side = 0; // nhà biệt lập: lùi hai bên (mm)
        public int Max = 12;
        // MÁI: 0..3 (0 = mái bằng)
        public int Roof = 0;
        public int RoofStruct = 0;
        public bool RoofGable = false;
        public double RoofPitch = 0;
        public double RoofOver = -1;
        public List<PgLevel> Levels = new List<PgLevel>();

        public void CopyRoof(PgOpt d)
        {
            // Copies the roof settings plus Style into d; lot size, walls and Levels of d are left
            // as they were.
            d.Roof = Roof; d.RoofStruct = RoofStruct; d.RoofGable = RoofGable; d.RoofPitch = RoofPitch; d.RoofOver = RoofOver; d.Style = Style;
        }

        public PgOpt Clone()
        {
            // A memberwise copy would share the Levels list, so it is replaced with a new list of
            // cloned levels; all other fields are value types.
            PgOpt o = (PgOpt)MemberwiseClone();
            o.Levels = Levels.Select(l => l.Clone()).ToList();
            return o;
        }

        // ---- lưu/đọc yêu cầu dưới dạng chuỗi ----
        public string Save()
        {
            // Invariant culture keeps number text identical to what Parse reads back with the same
            // culture, whatever the machine locale.
            CultureInfo c = CultureInfo.InvariantCulture;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("W=" + W.ToString(c) + ";D=" + D.ToString(c) + ";Front=" + Front.ToString(c) + ";Rear=" + Rear.ToString(c));
            sb.Append(";H1=" + H1.ToString(c) + ";Hn=" + Hn.ToString(c) + ";Stair=" + (Stair ? 1 : 0) + ";Lift=" + (Lift ? 1 : 0) + ";Well=" + Well);
            sb.Append(";Party=" + (Party ? 1 : 0) + ";Feng=" + (Feng ? 1 : 0) + ";To=" + To.ToString(c) + ";Ti=" + Ti.ToString(c) + ";Sk=" + StairKind);
            // These groups are written only when Style, House or Roof is above zero; since Parse
            // keeps def's value for any absent key, a zero here reads back as def's value, not
            // necessarily as zero.
            if (Style > 0) sb.Append(";Fs=" + Style);
            if (House > 0) sb.Append(";Hk=" + House + ";Sd=" + Side.ToString(c));
            if (Roof > 0) sb.Append(";Rf=" + Roof + ";Rg=" + (RoofGable ? 1 : 0) + ";Rs=" + RoofStruct + ";Rp=" + RoofPitch.ToString(c) + ";Ro=" + RoofOver.ToString(c));
            // Levels are keyed L1..Ln, but Parse ignores the number and takes them in order of
            // appearance.
            for (int i = 0; i < Levels.Count; i++) sb.Append(";L" + (i + 1) + "=" + Levels[i].Save());
            return sb.ToString();
        }

        public static PgOpt Parse(string s, PgOpt def)
        {
            // Works on a clone so def is never changed; a null or empty string returns that clone
            // unchanged.
            PgOpt o = def.Clone();
            if (string.IsNullOrEmpty(s)) return o;
            CultureInfo c = CultureInfo.InvariantCulture;
            List<PgLevel> lv = new List<PgLevel>();
            foreach (string pair in s.Split(';'))
            {
                int i = pair.IndexOf('=');
                // Pairs with no '=' or with '=' as the first character are skipped.
                if (i <= 0) continue;
                string k = pair.Substring(0, i), v = pair.Substring(i + 1);
                // The numeric parse runs for every key; boolean keys instead compare the raw text
                // to "1", so "true" reads as false.
                double d; bool ok = double.TryParse(v, NumberStyles.Float, c, out d);
                switch (k)
                {
                    case "W":
                        // Values below a key's minimum are ignored and def's value stays: W=1500
                        // leaves W unchanged. Minimums are 2000 for W, 4000 for D, 2400 for
                        // heights, above 50 for wall thicknesses.
                        if (ok && d >= 2000) o.W = d; break;
                    case "D":
                        if (ok && d >= 4000) o.D = d; break;
                    case "Front":
                        if (ok && d >= 0) o.Front = d; break;
                    case "Rear":
                        if (ok && d >= 0) o.Rear = d; break;
                    case "H1":
                        if (ok && d >= 2400) o.H1 = d; break;
                    case "Hn":
                        if (ok && d >= 2400) o.Hn = d; break;
                    case "Stair":
                        o.Stair = v == "1"; break;
                    case "Lift":
                        o.Lift = v == "1"; break;
                    case "Well":
                        // The cast truncates toward zero (2.7 gives 2) and no range is enforced.
                        if (ok) o.Well = (int)d; break;
                    case "Party":
                        o.Party = v == "1"; break;
                    case "Feng":
                        o.Feng = v == "1"; break;
                    case "To":
                        if (ok && d > 50) o.To = d; break;
                    case "Ti":
                        if (ok && d > 50) o.Ti = d; break;
                    case "Sk":
                        // Unlike W or D, these integer keys are clamped instead of ignored: Sk=7
                        // gives 3, Sk=-1 gives 0.
                        if (ok) o.StairKind = Math.Max(0, Math.Min(3, (int)d)); break;
                    case "Rf":
                        if (ok) o.Roof = Math.Max(0, Math.Min(3, (int)d)); break;
                    case "Rg":
                        o.RoofGable = v == "1"; break;
                    case "Fs":
                        if (ok) o.Style = Math.Max(0, Math.Min(1, (int)d)); break;
                    case "Hk":
                        if (ok) o.House = Math.Max(0, Math.Min(1, (int)d)); break;
                    case "Sd":
                        if (ok && d >= 0) o.Side = d; break;
                    case "Rs":
                        if (ok) o.RoofStruct = Math.Max(0, Math.Min(1, (int)d)); break;
                    case "Rp":
                        // Pitch is accepted only in [0, 80); anything else keeps def's value.
                        if (ok && d >= 0 && d < 80) o.RoofPitch = d; break;
                    case "Ro":
                        if (ok) o.RoofOver = d; break;
                    default:
                        // Any remaining key beginning with "L" (L1, L2, ...) is read as one level;
                        // Lift never reaches here because its case matches first.
                        if (k.StartsWith("L")) lv.Add(PgLevel.Parse(v));
                        break;
                }
            }
            // Parsed levels replace def's list only when at least one was found; otherwise def's
            // cloned levels are kept.
            if (lv.Count > 0) o.Levels = lv;
            return o;
        }

        // yêu cầu tầng điển hình, chỉnh theo kích thước lô đất.
        // Trả về PgOpt với các tầng từ dưới lên.
        public static PgOpt TypicalFor(int floors, bool tum, double w, double d, double front, double rear, double to)
        {
            // The loop touches levels 1..floors-1 only; the ground level and any tum level
            // appended at index floors keep Typical's settings.
            PgOpt o = Typical(floors, tum);
            // eff is the depth left after setbacks and netW the width inside two exterior walls;
            // w=5000, to=220 gives netW=4560, and d=20000, front=2000, rear=1000 gives eff=17000,
            // which falls in the last branch: 2 beds, 2 wcs, ensuite, no family room since eff <
            // 18000.
            double eff = d - front - rear;
            double netW = w - 2 * to;
            for (int i = 1; i < floors; i++)
            {
                PgLevel lv = o.Levels[i];
                // A shallow or narrow lot reduces each upper level to one bed with one ensuite wc.
                if (eff < 9000 || netW < 2800) { lv.Beds = 1; lv.Wcs = 1; lv.Ensuite = true; }
                else if (eff < 13000) { lv.Beds = 2; lv.Wcs = 1; lv.Ensuite = false; }
                else
                {
                    lv.Beds = 2; lv.Wcs = 2; lv.Ensuite = true;
                    // A family room needs eff >= 18000 and either netW >= 4300 on the first upper
                    // level of a house of three or more floors, or netW >= 3400 with eff >= 19500;
                    // with netW=4560, eff=18500, floors=3, level 1 gets it and level 2 does not.
                    if (eff >= 18000 && ((netW >= 4300 && i == 1 && floors >= 3)
                        || (netW >= 3400 && eff >= 19500))) lv.Family = true;
                }
            }
            // Applied after the loop, so it overrides the top level's counts and clears Family;
            // floors >= 3 makes index floors-1 an upper level.
            if (!tum && floors >= 3 && eff >= 9000 && netW >= 2800) // tầng trên cùng khi không có tum
            {
                PgLevel top = o.Levels[floors - 1];
                top.Worship = true; top.Beds = 1; top.Wcs = 1; top.Ensuite = true; top.Laundry = true; top.Family = false;
            }
            return o;
        }

        /// <summary>
        /// Ground level gets living, kitchen, one wc and one parking space; upper levels get two
        /// beds, two wcs, ensuite and balcony. A single storey adds two beds, one wc and worship to
        /// its ground flags.
        /// </summary>
        public static PgOpt Typical(int floors, bool tum)
        {
            PgOpt o = new PgOpt();
            for (int i = 0; i < floors; i++)
            {
                PgLevel lv = new PgLevel();
                if (i == 0) { lv.Living = true; lv.Kitchen = true; lv.Wcs = 1; lv.Park = 1; }
                else { lv.Beds = 2; lv.Wcs = 2; lv.Ensuite = true; lv.Balcony = true; }
                if (floors == 1) { lv.Beds = 2; lv.Wcs = 1; lv.Worship = true; }
                o.Levels.Add(lv);
            }
            if (tum)
            {
                PgLevel t = new PgLevel();
                t.Tum = true; t.Worship = true; t.Laundry = true; t.Store = true;
                // The tum is an extra level after the requested floors, so Levels.Count becomes
                // floors + 1.
                o.Levels.Add(t);
            }
            else if (floors > 1)
            {
                // Without a tum the top real floor carries worship; a single storey already has it
                // from the line above.
                o.Levels[floors - 1].Worship = true;
            }
            return o;
        }
    }

    // ============================ PHƯƠNG ÁN ===========================

    public class PgCell
    {
        /// <summary>
        /// Air and Name are derived from Kind once, in the constructor; changing Kind later does
        /// not update them.
        /// </summary>
        public string Kind;
        public string Name;          // tên Việt
        public double X0, Y0, X1, Y1;   // gross — hình học
        /// <summary>
        /// The constructor starts the net box equal to the gross box; NetW, NetD and Area read the
        /// net box, while Cx and Cy read the gross one.
        /// </summary>
        public double NX0, NY0, NX1, NY1; // lòng thông thủy
        public bool Air;
        public bool Under;
        public bool Named;
        public double Extra;
        public bool Ext;
        public int Band = -1, Slot = -1;
        public int Arrival;          // 1 = ô chân thang đến
        public double WinT;          // bề rộng cửa sổ riêng của ô (mm)

        public double NetW => NX1 - NX0;
        public double NetD => NY1 - NY0;
        /// <summary>
        /// Net spans are in mm and negative spans count as zero, so 3000 by 4000 gives 12.0 m².
        /// </summary>
        public double Area => Math.Max(0, NetW) * Math.Max(0, NetD) / 1e6;
        public List<PgFurn> Furn; // đồ đặc
        public double Cx => (X0 + X1) / 2;
        public double Cy => (Y0 + Y1) / 2;

        public PgCell(string kind, double x0, double y0, double x1, double y1)
        {
            Kind = kind; X0 = x0; Y0 = y0; X1 = x1; Y1 = y1;
            NX0 = x0; NY0 = y0; NX1 = x1; NY1 = y1;
            Air = PlanGen.IsAir(kind); Name = PlanGen.VnName(kind);
        }
    }

    public class PgWall
    {
        public double X0, Y0, X1, Y1, T;
        public bool Ext;
        public bool Low;
        public List<double[]> Cap;
        /// <summary>
        /// Compares signed extents; a tie, including a zero-length wall, counts as along X.
        /// </summary>
        public bool AlongX => (X1 - X0) >= (Y1 - Y0);
    }

    public class PgOpen
    {
        public string Kind;
        public double X, Y;
        public bool AlongX;
        public double Width;
        public double Height = 2200; // chiều cao lỗ
        public double Sill;
        public int Leaves;           // số cánh
        public string Model;
        public int Into;
        public int Hinge;
        public double WallT;         // bề dày tường tại lỗ
        public string RoomA, RoomB;  // hai bên lỗ
        public PgCell CA, CB;
        public object Tag;
        // ô mà cửa sổ thuộc về (cửa đi: null); loại lỗ
        public PgCell Self { get { return PlanGen.IsWindow(Kind) ? CB : null; } }
        public OpenType Type { get { return PlanGen.IsWindow(Kind) ? OpenType.Window : OpenType.Door; } }
        public PgOpen Copy()
        {
            // Shallow copy: CA, CB and Tag still refer to the same objects as the original.
            return (PgOpen)MemberwiseClone();
        }
    }

    public class PgStair
    {
        public double X0, Y0, X1, Y1; // gross footprint
        public double Gap = 100;
        public int Dir;
        public int FirstSide;
        public bool Across;
        public int Winders;          // số bậc quạt
        public double Arrive;
        public double Flight;        // rộng một vế (mm)
        public double Tread, Riser, Land;
        public int Risers;
        public int Kind;
        public int Turn;
        public bool Bottom, Top;
        public string Spec;
        public double OX, OY, Ang;
        public List<double[]> Lines; // đường vẽ của cầu thang
        public double SX = double.NaN, SY, EX, EY;
        public List<double[]> Walk;
        public PgStair Copy()
        {
            // Shallow copy: the Lines and Walk lists are shared with the original.
            return (PgStair)MemberwiseClone();
        }
    }

    public class PgFloor
    {
        public int Level;            // 0 trệt, 1..
        public string Title;
        public double Height;
        public List<PgCell> Cells = new List<PgCell>();
        public List<PgWall> Walls = new List<PgWall>();
        public List<PgOpen> Opens = new List<PgOpen>();
        public List<PgCol> Cols = new List<PgCol>();
        public List<PgStair> Stairs = new List<PgStair>();
        public PgStair Stair;
        public PgCell Ext;           // ô "bên ngoài" (null = ngoài nhà)
        public double Score;
        public List<string> Notes = new List<string>();
        public double[] BandY;
        public int[] BandMod;
        public char[] BandZone;
        public bool Broken;
        internal object Spec;
        public PgCell Find(string kind)
        {
            // Returns the first cell with that kind, or null when the floor has none.
            return Cells.FirstOrDefault(c => c.Kind == kind);
        }
    }

    public class PgCol
    {
        public double X0, Y0, X1, Y1;
        public bool Round;
        public PgCol(double x0, double y0, double x1, double y1)
        {
            X0 = x0; Y0 = y0; X1 = x1; Y1 = y1;
        }
    }

    public class PgPlan
    {
        public List<PgCut> Cuts = new List<PgCut>();
        public List<PgFloor> Floors = new List<PgFloor>();
        public PgGrid Grid;
        public double Score;         // điểm phương án
        public string Key;
        public string Summary;
        public List<string> Notes = new List<string>();
        public double W, D;          // kích thước nhà
        public bool Villa;           // mặt tiền biệt thự
        public double[] Bay;
        internal object Src;         // phương án nguồn
    }

    // ============================ KHUNG KÍCH THƯỚC ============================

    public class PgPvDim
    {
        public bool H;
        public double A, B, Pos;     // A→B theo trục, Pos = vị trí đường kích thước
        public string Key;           // null = kích thước thường (không sửa được)
        public string Label;
        public double Mm;            // độ đo (mm)
        public PgPvDim(bool h, double a, double b, double pos, string key, string label)
        {
            H = h; A = a; B = b; Pos = pos; Key = key; Label = label;
            // Mm is the absolute span, so A and B may be given in either order; it is computed
            // once and not refreshed if A or B change later.
            Mm = Math.Abs(b - a);
        }
    }

    public static class PlanPvDims
    {
        public const double Room = 1500;

        // chuỗi kích thước lô đất (ngang mặt tiền, dọc chiều sâu); khóa = tham số sửa được
        public static List<PgPvDim> For(PgPlan p, PgOpt o)
        {
            List<PgPvDim> r = new List<PgPvDim>();
            // Returns an empty list when plan or request is missing or the plan has no positive
            // size.
            if (p == null || o == null || p.W <= 0 || p.D <= 0) return r;
            double w = p.W, d = p.D, yout = 550, ySide = 1150;
            // Side setbacks are drawn only for a detached house whose two setbacks leave more than
            // 100 mm: w=10000, Side=2000 gives 4000 < 9900, so they show.
            bool hasSide = o.House == 1 && o.Side > 1 && 2 * o.Side < w - 100;
            if (hasSide)
            {
                r.Add(new PgPvDim(true, 0, o.Side, d + yout, "side", "Lùi hai bên — biệt thự"));
                r.Add(new PgPvDim(true, o.Side, w - o.Side, d + yout, null, "Bề rộng nhà"));
                r.Add(new PgPvDim(true, w - o.Side, w, d + yout, "side", "Lùi hai bên — biệt thự"));
            }
            // When the side chain occupies d + yout, the overall width moves out to ySide so the
            // two lines do not overlap.
            r.Add(new PgPvDim(true, 0, w, d + (hasSide ? ySide : yout), "w", "Rộng mặt tiền"));
            // khoảng lùi không đặt được: bỏ, thay vì để chuỗi dài hơn chiều sâu lô
            bool fr = o.Front > 1, re = o.Rear > 1;
            // If both setbacks together leave less than 100 mm of depth, both are dropped:
            // d=20000, Front=15000, Rear=6000 sums to 21000 > 19900, so only the lot depth line
            // remains.
            if ((fr ? o.Front : 0) + (re ? o.Rear : 0) > d - 100) { fr = false; re = false; }
            if (fr || re)
            {
                double y0 = fr ? o.Front : 0, y1 = re ? d - o.Rear : d;
                if (fr) r.Add(new PgPvDim(false, 0, y0, -yout, "front", "Lùi trước — sân trước"));
                r.Add(new PgPvDim(false, y0, y1, -yout, null, "Chiều sâu nhà"));
                if (re) r.Add(new PgPvDim(false, y1, d, -yout, "rear", "Lùi sau — sân sau"));
            }
            // The lot depth line steps out to ySide only when a setback chain sits at -yout.
            r.Add(new PgPvDim(false, 0, d, -(fr || re ? ySide : yout), "d", "Chiều sâu lô"));
            return r;
        }

        // khóa chiều cao tầng i, chỉ khi tầng còn đúng chiều cao của yêu cầu
        public static string HeightKey(PgPlan p, int i, PgOpt o)
        {
            // Ground floor is compared to H1 and every other floor to Hn within 1 mm; any other
            // height yields null, so that floor's height gets no editable key.
            if (p == null || o == null || i < 0 || i >= p.Floors.Count) return null;
            PgFloor f = p.Floors[i];
            if (f.Height <= 0) return null;
            if (i == 0) return Math.Abs(f.Height - o.H1) < 1 ? "h1" : null;
            return Math.Abs(f.Height - o.Hn) < 1 ? "hn" : null;
        }

        public static string HeightLabel(string key)
        {
            // Any key other than "h1", including null, gets the upper-floor label.
            return key == "h1" ? "Cao tầng 1" : "Cao các tầng trên";
        }

        public static PvParam Param(string key, string label, double mm)
        {
            // Height keys are passed through in mm; every other key is converted to metres, so
            // 5000 mm becomes 5.0 "m".
            bool m = (key != "h1" && key != "hn"); // cao tầng: mm, kích thước lô: m
            return new PvParam(key, label, m ? "m" : "mm", m ? mm / 1000.0 : mm);
        }
    }

    // ============================ SỬA MẶT BẰNG ================================

    public class PgMod
    {
        public string U;
        public double Depth = 0;
        public List<PgFurn> Furn = new List<PgFurn>();
        public PgMod(string u) { U = u; }
        public PgMod Clone()
        {
            // Furniture is deep-copied through PgFurn.Clone, so editing the copy's items leaves
            // the original untouched.
            return new PgMod(U) { Depth = Depth, Furn = Furn.Select(f => f.Clone()).ToList() };
        }
    }

    public class PgEditFloor
    {
        public List<PgMod> Front = new List<PgMod>(), Rear = new List<PgMod>();
        internal object Core; // PgCore
        public Dictionary<string, string> CoreSet = new Dictionary<string, string>();

        public PgEditFloor Clone()
        {
            // Core is shared with the original, while CoreSet and both modifier lists are new
            // copies.
            return new PgEditFloor
            {
                Core = Core,
                CoreSet = new Dictionary<string, string>(CoreSet),
                Front = Front.Select(m => m.Clone()).ToList(),
                Rear = Rear.Select(m => m.Clone()).ToList()
            };
        }
    }

    public class PgEdit
    {
        public string Tpl, Name;
        public bool Mirror;
        public double Yc;
        public List<PgEditFloor> Floors = new List<PgEditFloor>();
        public double CoreLen;
        public string CoreKey;
        public double StairW = 0, StairL = 0;
        internal object V;
        internal PgOpt O, O0;
        public PgEdit Clone()
        {
            // Memberwise copy first, then Floors is deep-copied; V, O and O0 remain shared with
            // the original.
            PgEdit e = (PgEdit)MemberwiseClone();
            e.Floors = Floors.Select(f => f.Clone()).ToList();
            return e;
        }
    }
}
