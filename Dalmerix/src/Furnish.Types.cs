using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace TorvoLia
{
    public static partial class Furnish
    {
        /// <summary>
        /// Phòng trong toạ độ uv: trục u quay góc Th so với X thế giới. Cạnh 0 = dưới (V0), 1 = phải (U1),
        /// 2 = trên (V1), 3 = trái (U0); Len(s) là chiều dài tường s, Across(s) là chiều sâu phòng vuông góc với nó.
        /// </summary>
        public class Room
        {
            public double Th;
            public List<Point2d> Poly = new List<Point2d>();
            public double U0, U1, V0, V1, Rectness = 1;
            public List<Opening> Ops = new List<Opening>();
            public List<R2> Obst = new List<R2>();
            /// <summary>Thế giới → uv.</summary>
            public Point2d L(double x, double y)
            {
                double c = Math.Cos(Th), s = Math.Sin(Th);
                return new Point2d(x * c + y * s, -x * s + y * c);
            }
            /// <summary>uv → thế giới.</summary>
            public Point2d W(double u, double v)
            {
                double c = Math.Cos(Th), s = Math.Sin(Th);
                return new Point2d(u * c - v * s, u * s + v * c);
            }
            public double Len(int side) { return side % 2 == 0 ? U1 - U0 : V1 - V0; }
            public double Across(int side) { return side % 2 == 0 ? V1 - V0 : U1 - U0; }
        }

        /// <summary>Hình chữ nhật trong toạ độ uv (góc luôn được sắp lại min/max).</summary>
        public class R2
        {
            public double U0, V0, U1, V1;
            public R2(double u0, double v0, double u1, double v1)
            { U0 = Math.Min(u0, u1); U1 = Math.Max(u0, u1); V0 = Math.Min(v0, v1); V1 = Math.Max(v0, v1); }
            public double Cu { get { return (U0 + U1) / 2; } }
            public double Cv { get { return (V0 + V1) / 2; } }
            /// <summary>Chạm nhau khi khe giữa hai hình nhỏ hơn margin (margin 0 = chồng thật sự).</summary>
            public bool Hit(R2 o, double margin = 0)
            {
                return U0 < o.U1 + margin && o.U0 < U1 + margin && V0 < o.V1 + margin && o.V0 < V1 + margin;
            }
        }

        /// <summary>Một món đã đặt: Side = tường tựa lưng, T = tâm dọc tường, Off = cách tường (1e6 = đứng tự do).</summary>
        public class Pl
        {
            public Spec S;
            public R2 Box;
            public int Side;
            public double T, Off;
            public bool Faces;
            /// <summary>Lùi ra sau mặt tường.</summary>
            public bool Out { get { return Off < -1; } }
            /// <summary>Đầu món lọt vào góc tường kề (bắt đầu trước gốc tường).</summary>
            public bool Pocket { get { return Off < 1e5 && S != null && T - S.W / 2 < -1; } }
        }

        /// <summary>Mẫu đồ: block thư viện (Btr), hoặc hình tự vẽ (Geo) khi là món theo kích thước (Param).</summary>
        public class Spec
        {
            public string Key, Name, Id, Props, File, Block, State, Param;
            public double W, D, H;
            public int Clearance, Back = 2;
            public List<Entity> Geo;
            public ObjectId Btr = ObjectId.Null;
            public Spec() { }
            public Spec(string key, string[] names, string[] files, int w, int d, int h, int back, string props)
            {
                Key = key; Name = names != null && names.Length > 0 ? names[0] : key;
                File = files != null && files.Length > 0 ? files[0] : null;
                W = w; D = d; H = h; Back = back; Props = props;
            }
        }

        /// <summary>Tuỳ chọn bố trí (bảng Nội thất / từ khoá của vnm-furnish).</summary>
        public class Opts
        {
            public int Bed = -1, Table, Arm, BathMode, Max, Sofa, Seats, Shape;
            public bool Tv = true, Wardrobe = true, Desk, Upper = true;
        }

        public class Layout
        {
            public List<Pl> Items = new List<Pl>();
            public double Score;
            public string Tag = "", Desc = "";
        }

        /// <summary>Khu tắm thử trong WC.</summary>
        public class Wet
        {
            public string Kind, Desc;
            public int Side;
            public double T, Dw, Pref;
            public List<Pl> Items = new List<Pl>(), Solid = new List<Pl>();
            public List<R2> Keep = new List<R2>(), Access = new List<R2>();
        }

        /// <summary>Hở trên tường phòng: cửa đi, cửa sổ, hoặc đoạn cạnh không có tường (Open).</summary>
        public class Opening
        {
            public bool Door, Open;
            public int Side;
            public double T0, T1, Depth;
            public string FGuid = "";
            public bool Win { get { return !Door && !Open; } }
            public bool Double { get { return Door && T1 - T0 > 1200; } }
            public int Wall { get { return Side; } }
        }
    }
}
