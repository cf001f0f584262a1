using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorvoLia
{
    public class MbMore { internal Dictionary<string, object> More; }

    // ===================== đối tượng dữ liệu =====================
    public class PgElem : MbMore
    {
        public int      Id = 0;
        public string   Kind;                   // WALL|DOOR|WIN|COL|BEAM|SLAB|RAIL|BLOCK|COMP
        public string   Type, Mat, Name, Comp;   // Comp: component id (re-use)
        public List<double[]> Pts = new List<double[]>();     // mm
        public double   T = 0, H = 0, W = 0, D = 0, Z = 0, Sill = -1, Ang = 0;
        public int      Into = 1, Just = 0;     // WALL: ±1, 0..2
        public bool     Closed = false;
        public int      Host = 0, Hinge = -1, Leaves = 0;   // WIN: wall-element host; DOOR: -1=left/+1=right, 0=auto; Leaves: 1 đơn, 2 đôi (0=mặc định theo loại)
        public double   Off = 0, SX = 1, SY = 1, SZ = 1;    // COMP: scale
        public string OKind, Model;                 // BIM door catalog: OKind=CUA|CUA2|...; Model=mã model
        [MbOmitEmpty] public PgFurn Furn;           // nội thất riêng (instance); null→theo loại
        public bool IsOpen { get { return Kind == "DOOR" || Kind == "WIN"; } }
        public PgElem Clone()
        {
            // MemberwiseClone copies the More dictionary by reference, so the clone shares it.
            // Points are copied array by array, a null Pts becomes an empty list, and Furn is
            // cloned only when set.
            var c = (PgElem)MemberwiseClone();
            c.Pts = (Pts ?? new List<double[]>()).Select(p => (double[])p.Clone()).ToList();
            if (Furn != null) c.Furn = Furn.Clone();
            return c;
        }
    }

    // LOẠI phần tử: id + tên + thuộc tính (loại mặc định khi tạo).
    public class PgEType : MbMore
    {
        public string  Id, Kind;                     // id = mã (W110, D900...), Kind = WALL/DOOR/...
        public string  Name;
        public double  T = 0, H = 0, W = 0, D = 0, Z = 0, Sill = -1;
        public bool    Round = false;                // COL: tròn
        public string  Mat, Mat2;                    // NKL/SL: khung | kính
        public string  Style;                        // RAIL: kinh|sat|contien|xay
        public string  OKind, Model;                 // BIM door meta → instance
        public int     Leaves = 0;                   // DOOR: 1 đơn, 2 đôi (0=mặc định theo OKind/Model)
        public PgEType Clone() { return (PgEType)MemberwiseClone(); }
    }

    // VẬT LIỆU: tên + tham số vẽ (màu/trong suốt/vân/bóng).
    public class PgMat : MbMore
    {
        public string Id, Name;
        public string Color = "#d0ccc4";
        public double Alpha = 1, Shine = 0;
        public string Tex;                           // asset id vân
        /// <summary>
        /// Tile size is in mm, so 1000 × 1000 repeats the texture once per metre.
        /// </summary>
        public double TexW = 1000, TexH = 1000;      // mm/tile vân
        public PgMat Clone() { return (PgMat)MemberwiseClone(); }
    }

    // COMPONENT: nhóm phần tử định nghĩa 1 lần, tái dùng nhiều instance.
    // Elems dùng tọa độ LOCAL (origin = điểm chèn).
    public class PgComp : MbMore
    {
        public string Id, Name, Group;               // Group: nội thất|cửa|thiết bị...
        public string Glb;                           // asset id mesh GLB
        public string Icon;                          // data:URL png — ảnh xem trước trong thanh chèn
        public double W = 0, D = 0, H = 0;           // bbox LOCAL (mm)
        public double GlbScale = 1;                  // hệ số chuyển model về mm khi import
        public List<PgElem> Elems = new List<PgElem>();
        public PgComp Clone()
        {
            var c = (PgComp)MemberwiseClone();
            // Elements are cloned one by one, while More stays shared with the original.
            c.Elems = (Elems ?? new List<PgElem>()).Select(x => x.Clone()).ToList();
            return c;
        }
    }

    // LIBRARY: gói định nghĩa, dùng chung nhiều Project.
    // Thứ tự tra cứu: project.Lib → User → Builtin.
    public class PgLib : MbMore, IMbEmpty
    {
        /// <summary>
        /// A null list counts the same as an empty one.
        /// </summary>
        public bool IsEmpty { get { return (Types == null || Types.Count == 0) && (Mats == null || Mats.Count == 0) && (Comps == null || Comps.Count == 0) && (More == null || More.Count == 0); } }
        public List<PgEType> Types = new List<PgEType>();
        public List<PgMat>   Mats  = new List<PgMat>();
        public List<PgComp>  Comps = new List<PgComp>();
        public PgLib Clone()
        {
            // Types and materials are cloned, but the new Comps list holds the same component
            // objects as the original.
            var c = (PgLib)MemberwiseClone();
            c.Types = (Types ?? new List<PgEType>()).Select(t => t.Clone()).ToList();
            c.Mats  = (Mats  ?? new List<PgMat>()).Select(m => m.Clone()).ToList();
            c.Comps = (Comps ?? new List<PgComp>()).ToList();
            return c;
        }
    }

    // Tra cứu đối tượng hệ thống. User = cửa hàng của người dùng; Builtin = bộ sẵn fallback.
    public static class ElemLib
    {
        public static PgLib User;                      // cửa hàng người dùng
        /// <summary>
        /// Lookup order is project library, then user store, then Builtin. Builtin is always
        /// yielded last, so every lookup has a fallback even with no project or user store.
        /// </summary>
        private static IEnumerable<PgLib> Chain(PgFree e)
        {
            if (e != null && e.Lib != null) yield return e.Lib;
            if (User != null) yield return User;
            yield return Builtin;
        }
        public static PgEType Type(PgFree e, string id)
        {
            // A null or empty id returns null without searching. The first library in the chain
            // that holds the id wins, so a project item shadows a user or builtin item with the
            // same id.
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var lib in Chain(e)) { var t = lib.Types.FirstOrDefault(x => x.Id == id); if (t != null) return t; }
            return null;
        }
        public static PgMat Mat(PgFree e, string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var lib in Chain(e)) { var m = lib.Mats.FirstOrDefault(x => x.Id == id); if (m != null) return m; }
            return null;
        }
        public static PgComp Comp(PgFree e, string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var lib in Chain(e)) { var c = lib.Comps.FirstOrDefault(x => x.Id == id); if (c != null) return c; }
            return null;
        }
        public static List<PgEType> Types(PgFree e, string kind)
        {
            // Merges types of one kind across the chain. For a repeated id only the earliest copy
            // is kept, and order follows the chain, then each library's list order.
            var r = new List<PgEType>(); var seen = new HashSet<string>();
            foreach (var lib in Chain(e))
                foreach (var t in lib.Types.Where(x => x.Kind == kind))
                    if (seen.Add(t.Id)) r.Add(t);     // cùng id: bản đứng trước trong chuỗi thắng
            return r;
        }
        // vật liệu/component hợp nhất: project ghi đè user ghi đè builtin, cùng id thì giữ bản đầu
        public static List<PgMat> Mats(PgFree e)
        {
            var r = new List<PgMat>(); var seen = new HashSet<string>();
            foreach (var lib in Chain(e))
                foreach (var m in lib.Mats)
                    if (seen.Add(m.Id)) r.Add(m);
            return r;
        }
        public static List<PgComp> Comps(PgFree e)
        {
            var r = new List<PgComp>(); var seen = new HashSet<string>();
            foreach (var lib in Chain(e))
                foreach (var c in lib.Comps)
                    if (seen.Add(c.Id)) r.Add(c);
            return r;
        }
        /// <summary>
        /// Returns null when no library has a type of this kind. With only Builtin, the first
        /// builtin type of a kind is the default (W110 for WALL), so reordering MakeBuiltin changes
        /// defaults.
        /// </summary>
        public static PgEType Default(PgFree e, string kind) { return Types(e, kind).FirstOrDefault(); }

        // Chép loại/vật liệu/component mà phần tử dùng từ cửa hàng người dùng vào thư viện nhúng của project.
        public static void Embed(PgFree e, PgElem el)
        {
            // Copies only items that resolve to an object held in the user store, compared by
            // reference. If the project already shadows the id, the lookup returns the project's
            // copy and nothing is copied. Ids already in the project library are skipped.
            if (e == null || el == null) return;
            if (e.Lib == null) e.Lib = new PgLib();
            var t = Type(e, el.Type);
            if (t != null && User != null && User.Types.Contains(t) && !e.Lib.Types.Any(x => x.Id == t.Id))
                e.Lib.Types.Add(t.Clone());
            // Covers the element's own material and the type's two materials. A null or empty id
            // resolves to null and is skipped.
            foreach (var id in new[] { el.Mat, t != null ? t.Mat : null, t != null ? t.Mat2 : null })
            {
                var m = Mat(e, id);
                if (m != null && User != null && User.Mats.Contains(m) && !e.Lib.Mats.Any(x => x.Id == m.Id))
                    e.Lib.Mats.Add(m.Clone());
            }
            var c = Comp(e, el.Comp);
            if (c != null && User != null && User.Comps.Contains(c) && !e.Lib.Comps.Any(x => x.Id == c.Id))
            {
                // The component goes in as the same instance, not a clone, unlike types and
                // materials. It is added before recursing into its elements, so a component that
                // nests itself finds its id already present and the recursion stops.
                e.Lib.Comps.Add(c);
                foreach (var b in c.Elems) Embed(e, b);
            }
        }

        /// <summary>
        /// Prefix plus the first 8 hex digits of a new GUID. No check is made here against ids
        /// already in use.
        /// </summary>
        public static string NewId(string prefix) { return prefix + Guid.NewGuid().ToString("N").Substring(0, 8); }

        // ===================== builtin =====================
        private static PgLib MakeBuiltin()
        {
            var l = new PgLib();
            // vật liệu: color + alpha; Shine = độ bóng
            Action<string, string, string, double> mk = (id, nm, col, a) =>
                l.Mats.Add(new PgMat { Id = id, Name = nm, Color = col, Alpha = a });
            mk("son", "Sơn trắng", "#e9e3d8", 1);
            mk("sonkem", "Sơn kem", "#eadcbe", 1);
            mk("sonxam", "Sơn xám", "#b8bab6", 1);
            mk("gach", "Gạch thẻ", "#b8674a", 1);
            mk("betong", "Bê tông", "#b5b3ad", 1);
            mk("da", "Đá ốp", "#c9c1b4", 1);
            mk("go", "Gỗ", "#a77d55", 1);
            mk("goxam", "Gỗ sẫm", "#6e4e34", 1);
            mk("kinh", "Kính", "#9cc4d0", 0.32);
            mk("thep", "Thép sơn đen", "#3a3f42", 1);
            mk("inox", "Inox", "#a8b0b3", 1);
            mk("ngoi", "Ngói đỏ", "#a64e36", 1);
            mk("co", "Cỏ", "#7da35a", 1);
            mk("nuoc", "Nước", "#5b9bb8", .6);
            // mk sets no shine, so glass and stainless get theirs afterwards, looked up by id.
            l.Mats.First(m => m.Id == "kinh").Shine = .8;
            l.Mats.First(m => m.Id == "inox").Shine = .5;
            // LOẠI phần tử
            Func<string, string, string, PgEType> mt = (id, kind, nm) =>
            { var t = new PgEType { Id = id, Kind = kind, Name = nm }; l.Types.Add(t); return t; };
            // WALL
            var w = mt("W110", "WALL", "Tường gạch 110"); w.T = 110; w.Mat = "son";
            w = mt("W220", "WALL", "Tường gạch 220"); w.T = 220; w.Mat = "son";
            w = mt("W200BT", "WALL", "Tường bê tông 200"); w.T = 200; w.Mat = "betong";
            w = mt("W100K", "WALL", "Vách kính khung nhôm"); w.T = 60; w.Mat = "kinh"; w.Style = "kinh";
            // COL
            var c = mt("C220", "COL", "Cột 220 × 220"); c.W = c.D = 220; c.Mat = "son";
            c = mt("C300", "COL", "Cột 300 × 300"); c.W = c.D = 300; c.Mat = "son";
            c = mt("CR300", "COL", "Cột tròn Ø300"); c.W = c.D = 300; c.Round = true; c.Mat = "son";
            c = mt("CR400", "COL", "Cột tròn Ø400"); c.W = c.D = 400; c.Round = true; c.Mat = "son";
            // BEAM: mặt cắt ngang W×D
            var bm = mt("B220x300", "BEAM", "Dầm 220 × 300"); bm.W = 220; bm.D = 300; bm.Mat = "betong";
            bm = mt("B220x400", "BEAM", "Dầm 220 × 400"); bm.W = 220; bm.D = 400; bm.Mat = "betong";
            // SLAB
            var sl = mt("S100", "SLAB", "Sàn BTCT 100"); sl.T = 100; sl.Mat = "betong";
            sl = mt("S120", "SLAB", "Sàn BTCT 120"); sl.T = 120; sl.Mat = "betong";
            sl = mt("S50D", "SLAB", "Sân lát đá 50"); sl.T = 50; sl.Mat = "da";
            // RAIL
            var rl = mt("RK", "RAIL", "Lan can kính"); rl.H = 1100; rl.Style = "kinh"; rl.Mat = "kinh";
            rl = mt("RS", "RAIL", "Lan can sắt"); rl.H = 1100; rl.Style = "sat"; rl.Mat = "thep";
            rl = mt("RC", "RAIL", "Lan can con tiện"); rl.H = 1100; rl.Style = "contien"; rl.Mat = "son";
            rl = mt("RX", "RAIL", "Tường lan can xây"); rl.H = 1100; rl.T = 110; rl.Style = "xay"; rl.Mat = "son";
            // BLOCK
            var blk = mt("K1000", "BLOCK", "Khối đặc"); blk.H = 1000; blk.Mat = "son";
            blk = mt("KBH", "BLOCK", "Bồn hoa xây"); blk.H = 450; blk.Mat = "gach";
            // DOOR: gán OKind (kind catalog) + Model + số cánh → instance
            var d = mt("D900", "DOOR", "Cửa đi gỗ 1 cánh 900"); d.W = 900; d.H = 2200;
                d.OKind = "CUA"; d.Leaves = 1;
            d = mt("D1400", "DOOR", "Cửa đi gỗ 2 cánh 1400"); d.W = 1400; d.H = 2400;
                d.OKind = "CUA2"; d.Leaves = 2;
            d = mt("D700WC", "DOOR", "Cửa WC nhôm kính 700"); d.W = 700; d.H = 2100;
                d.OKind = "CUAWC"; d.Leaves = 1;
            d = mt("D2400NK", "DOOR", "Cửa chính nhôm kính 4 cánh 2400"); d.W = 2400; d.H = 2700;
                d.OKind = "CUACHINH"; d.Leaves = 4;
            d = mt("D1600L", "DOOR", "Cửa lùa nhôm kính 1600"); d.W = 1600; d.H = 2400;
                d.OKind = "CUABC"; d.Model = "NKL"; d.Leaves = 2;
            // Leaves is not set, so it stays 0 and falls back to the OKind/Model default.
            d = mt("D3000C", "DOOR", "Cửa cuốn 3000"); d.W = 3000; d.H = 2700; d.OKind = "CUON";
            // WIN
            var wi = mt("WI1200", "WIN", "Cửa sổ 2 cánh 1200"); wi.W = 1200; wi.H = 1400; wi.Sill = 900;
                wi.OKind = "SO"; wi.Leaves = 2;
            wi = mt("WI1800", "WIN", "Cửa sổ 3 cánh 1800"); wi.W = 1800; wi.H = 1400; wi.Sill = 900;
                wi.OKind = "SO"; wi.Leaves = 3;
            wi = mt("WI600", "WIN", "Cửa sổ WC 600"); wi.W = 600; wi.H = 600; wi.Sill = 1600;
                wi.OKind = "SOWC"; wi.Leaves = 1;
            wi = mt("WI1400L", "WIN", "Cửa sổ lùa 1400"); wi.W = 1400; wi.H = 1400; wi.Sill = 900;
                wi.OKind = "SO"; wi.Model = "SL"; wi.Leaves = 2;
            return l;
        }
        /// <summary>
        /// Built once when the type initializes. Lookups return these shared instances, so changing
        /// one changes the builtin for every project.
        /// </summary>
        public static readonly PgLib Builtin = MakeBuiltin();

        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    }
}
