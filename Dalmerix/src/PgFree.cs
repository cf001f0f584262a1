using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    // ============================ BỐ TRÍ TỰ DO (MBTD) ==========================
    // PgFree: ngôi nhà sửa tay trong trình sửa kéo-thả, lưu thành mục "Free" của file .mbtd.
    // PlanStore ghi/đọc các field public theo tên: tên field = khóa trong file, đừng đổi tên.

    /// <summary>Đánh dấu: PlanStore bỏ qua field null khi ghi (cặp với IMbEmpty).</summary>
    public interface IMbOmitNull
    {
    }

    public class PgFree
    {
        [MbSkip] public PgOpt O;                 // yêu cầu: lưu riêng ở khóa "Opt"
        public List<PgFreeFloor> Floors = new List<PgFreeFloor>();
        public List<PgCut> Cuts = new List<PgCut>();
        public PgGrid Grid = new PgGrid();
        [MbOmitEmpty] public PgLib Lib;           // thư viện nhúng của project
        public int Next = 1;                      // Id kế tiếp cho khối mới
        public int DoorVer;                       // 1 = cửa máy đã chuyển thành cửa tay
        [MbSkip] public MbtdDoc Doc;              // file .mbtd đang gắn (không ghi vào Free)

        // Undo: bản sao sâu của dữ liệu; O được sao riêng, Doc dùng chung (cùng file).
        public PgFree Clone()
        {
            PgFree c = (PgFree)MemberwiseClone();
            c.O = O != null ? O.Clone() : null;
            c.Floors = (Floors ?? new List<PgFreeFloor>()).Select(f => f.Clone()).ToList();
            c.Cuts = (Cuts ?? new List<PgCut>()).Select(x => x.Clone()).ToList();
            c.Grid = Grid != null ? Grid.Clone() : null;
            c.Lib = Lib != null ? Lib.Clone() : null;
            return c;
        }
    }

    public class PgFreeFloor
    {
        public double H;                          // cao tầng riêng (0 = theo H1/Hn)
        public List<PgBox> Boxes = new List<PgBox>();
        public List<PgFreeOpen> Opens = new List<PgFreeOpen>();
        public List<PgWallT> Walls = new List<PgWallT>();
        public List<PgElem> Elems = new List<PgElem>();
        public List<double[]> Hide = new List<double[]>();   // cửa máy đã ẩn {x, y, dọc X ? 1 : 0}
        public bool NoAuto;                       // tầng bỏ hẳn cửa máy

        public PgFreeFloor Clone()
        {
            PgFreeFloor c = (PgFreeFloor)MemberwiseClone();
            c.Boxes = (Boxes ?? new List<PgBox>()).Select(b => b.Clone()).ToList();
            c.Opens = (Opens ?? new List<PgFreeOpen>()).Select(q => q.Clone()).ToList();
            c.Walls = (Walls ?? new List<PgWallT>()).Select(w => w.Clone()).ToList();
            c.Elems = (Elems ?? new List<PgElem>()).Select(x => x.Clone()).ToList();
            c.Hide = (Hide ?? new List<double[]>()).Select(h => (double[])h.Clone()).ToList();
            return c;
        }
    }

    // Một khối phòng / thang / thang máy của một tầng; thông số thang nằm trên chính khối.
    public class PgBox : MbMore
    {
        public int Id, Link;                      // Link ≠ 0: nhóm chạy-theo qua các tầng
        public string Kind, Name;
        public double X0, Y0, X1, Y1;
        public bool Lock, Ext;
        public List<PgFurn> Furn = new List<PgFurn>();
        // THANG: kiểu, quay, hướng (¼ vòng), số bậc (0 = tự động), hình vẽ, lật
        public int SKind, STurn, SRot, SN, SView;
        public double SW, SB, SLand, SGap, SLiftW, SLiftD, SPit;
        public bool SMir;

        public bool IsStair { get { return Kind == "THANG"; } }

        public PgBox Clone()
        {
            // More gets its own dictionary, so FreeSetK180 on the copy leaves the source alone.
            PgBox c = (PgBox)MemberwiseClone();
            c.Furn = (Furn ?? new List<PgFurn>()).Select(f => f.Clone()).ToList();
            if (More != null) c.More = new Dictionary<string, object>(More);
            return c;
        }
    }

    // Cửa đặt tay trong trình sửa (tọa độ tim cửa trên tim tường).
    public class PgFreeOpen
    {
        public string Kind, Model;
        public double X, Y, Width;
        public bool AlongX;
        public double Height;                     // < 300 = theo mặc định loại/mẫu
        public double Sill = -1;                  // < 0 = theo mặc định
        public int Into = 1, Hinge = -1, Leaves;

        public PgFreeOpen Clone() { return (PgFreeOpen)MemberwiseClone(); }
    }

    // Tường riêng của tầng (dày khác mặc định), theo tim/mép tường.
    public class PgWallT
    {
        public double X0, Y0, X1, Y1, T;
        public bool Vertical;

        public PgWallT Clone() { return (PgWallT)MemberwiseClone(); }
    }

    // Đường cắt: dọc Y (AlongY) tại X = Pos, ngang tại Y = Pos; Look ±1 = hướng nhìn.
    public class PgCut
    {
        public string Name;
        public bool AlongY;
        public double Pos;
        public int Look = 1;
        public string Title;

        public PgCut Clone() { return (PgCut)MemberwiseClone(); }
    }

    // Lưới cột: trục X (Xs) và trục Y (Ys), tiết diện cột CW × CD.
    public class PgGrid
    {
        public bool On;
        public List<double> Xs = new List<double>(), Ys = new List<double>();
        public double CW = 220, CD = 220;

        public PgGrid Clone()
        {
            PgGrid g = (PgGrid)MemberwiseClone();
            g.Xs = new List<double>(Xs ?? new List<double>()); g.Ys = new List<double>(Ys ?? new List<double>());
            return g;
        }

        // Tên trục: trục dọc (X) đánh số 1, 2, …; trục ngang (Y) đánh chữ A, B, … Z, AA, AB…
        public static string AxName(bool alongX, int i)
        {
            return alongX ? (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) : Views.ColName(i);
        }
    }

    // Hình học thang tự do trong tọa độ toàn cục (kết quả FreeStairGeo).
    public class PgFreeStair
    {
        public double OX, OY, Ang;
        public double SX = double.NaN, SY, EX, EY;         // đầu / cuối đường đi
        public double FX0, FY0, FX1, FY1;                  // khung bao
        public string Spec;
        public List<double[]> Lines = new List<double[]>();
        public List<double[]> Walk;
    }

    // Thang đã sinh và đặt vào mặt bằng (kết quả FreeStairPlace).
    public class PgStairPlace
    {
        public StairP P;
        public StairOut Out;
        public double BX0, BY0, BX1, BY1;                  // khung thang (tọa độ cục bộ)
        public double TX, TY, Ang;                         // dời + góc
        public double DX, DY, NX, NY;                      // trục hướng thang / trục ngang
        // cục bộ → toàn cục
        public Func<double, double, double[]> W
        {
            get { return (x, y) => new[] { TX + DX * x + NX * y, TY + DY * x + NY * y }; }
        }
    }

    // Một mẫu cửa trong danh mục (PlanGen.OpenModels).
    public class PgOpenModel
    {
        public string Code, Title, Block, Style;
        public bool Window;
        public int[] Leaves;                                // các bậc số cánh
        public string[] States;                             // trạng thái khối theo bậc
        public double[] Min, Max, Def;                      // dải rộng theo bậc
        public double H, Sill;
    }

    public enum OpenType { Door, Window, Union }
}
