using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    /// <summary>Điểm/vector 2D trong mặt bằng.</summary>
    public struct RP
    {
        public double X, Y;
        public RP(double x, double y) { X = x; Y = y; }
        public static RP operator +(RP a, RP b) { return new RP(a.X + b.X, a.Y + b.Y); }
        public static RP operator -(RP a, RP b) { return new RP(a.X - b.X, a.Y - b.Y); }
        public static RP operator *(RP a, double k) { return new RP(a.X * k, a.Y * k); }
        public double Dot(RP b) { return X * b.X + Y * b.Y; }
        /// <summary>
        /// Positive when b lies counterclockwise of this vector.
        /// </summary>
        public double Cross(RP b) { return X * b.Y - Y * b.X; }
        public double Len { get { return Math.Sqrt(X * X + Y * Y); } }
        /// <summary>
        /// Near-zero vectors return (0,0) instead of NaN.
        /// </summary>
        public RP Unit { get { double l = Len; return l < 1e-12 ? new RP(0, 0) : new RP(X / l, Y / l); } }
        /// <summary>
        /// This vector turned 90° counterclockwise.
        /// </summary>
        public RP Left { get { return new RP(-Y, X); } }
        public double Dist(RP b) { return (this - b).Len; }
        public override string ToString() { return X.ToString("0.#") + "," + Y.ToString("0.#"); }
    }

    /// <summary>Mặt phẳng nghiêng trong mặt bằng: z = a·x + b·y + c (đơn vị = của bản vẽ).</summary>
    public class RoofPlane
    {
        public double A, B, C;
        public double Z(RP p) { return A * p.X + B * p.Y + C; }
        /// <summary>Độ dốc (tan) theo phương dốc nhất: độ dài của (a,b).</summary>
        public double Grade { get { return Math.Sqrt(A * A + B * B); } }
        /// <summary>
        /// Slopes compare within 1e-6 but the intercept within 0.5, since C is a length while A and
        /// B are ratios.
        /// </summary>
        public bool Same(RoofPlane o) { return Math.Abs(A - o.A) < 1e-6 && Math.Abs(B - o.B) < 1e-6 && Math.Abs(C - o.C) < 0.5; }
    }

    /// <summary>Đầu vào một diện mái.</summary>
    public class RoofIn
    {
        public List<RP> Wall = new List<RP>();      // đường tường
        /// <summary>Kind: 1 đơn giản · 2 mặc định · 3 Mansard · 4 skillion.</summary>
        public int Kind = 2;
        public const int K_NHAT = 1, K_MANSARD = 3, K_DON = 4;
        public bool Gable;
        public List<int> GableEdges;                  // các cạnh là đầu hồi
        public double Pitch = 35;                     // độ dốc chính
        public double Pitch2 = 70;                    // độ dốc thứ hai (Mansard)
        public double H2 = 1500;
        public double Over = 600;                     // độ vươn mái
        public double ZWall = 0;
        public RP BayFront;
        public RP ShedFall;                           // hướng dốc mái skillion
        public bool NoWalls;                          // không vẽ đầu hồi
        /// <summary>
        /// Kinds other than 1, 3 and 4 get the kind 2 values. Fields not set here keep their
        /// initializers.
        /// </summary>
        public static RoofIn Default(int kind)
        {
            var o = new RoofIn { Kind = kind };
            if (kind == 1) { o.Pitch = 22; o.Over = 900; }
            else if (kind == 3) { o.Pitch = 25; o.Pitch2 = 70; o.H2 = 1500; o.Over = 300; }
            else if (kind == 4) { o.Pitch = 15; o.Over = 500; o.ShedFall = new RP(0, -1); }   // skillion dốc về phía -Y
            else { o.Pitch = 35; o.Over = 600; }
            return o;
        }
    }

    /// <summary>Mặt mái (tổng hợp vài vùng cùng mặt phẳng).</summary>
    public class RoofFace
    {
        public int Id;
        public RoofPlane Pl;
        public List<List<RP>> Parts = new List<List<RP>>();
        public List<RP[]> Edges = new List<RP[]>();
        public double Area { get { return Parts.Sum(p => Math.Abs(RoofGeo.Area(p))); } }
        /// <summary>
        /// Sloped area is plan area × √(1 + A² + B²). With A = 0.7 and B = 0 the factor is 1.22, so
        /// 10 m² in plan is 12.2 m² of roof.
        /// </summary>
        public double Area3 { get { return Area * Math.Sqrt(1 + Pl.A * Pl.A + Pl.B * Pl.B); } }
        /// <summary>
        /// Downhill is the negative gradient. A flat plane gives a zero vector.
        /// </summary>
        public RP Fall { get { return new RP(-Pl.A, -Pl.B).Unit; } }   // hướng xuống dốc
        /// <summary>
        /// Centroid of the largest part by plan area. Throws if Parts is empty.
        /// </summary>
        public RP Mid { get { return RoofGeo.Centroid(Parts.OrderByDescending(x => Math.Abs(RoofGeo.Area(x))).First()); } }
    }

    public class RoofLine
    {
        public RP A, B;
        public double ZA, ZB;
        public double Len { get { return A.Dist(B); } }
        public string Kind = "";
        // hai mặt mái liền kề, -1 nếu là biên
        public int F1 = -1;
        public int F2 = -1;
    }

    /// <summary>Tường đầu hồi.</summary>
    public class RoofWall
    {
        public RP A, B;
        public List<double[]> Pts = new List<double[]>();
    }

    public class RoofOut
    {
        public RoofIn In;
        public List<RP> Wall = new List<RP>();
        public List<RP> Eave = new List<RP>();                    // mép mái trong mặt bằng
        public List<bool> GableE = new List<bool>();              // cạnh Wall i–i+1 là HỒI
        public List<RoofFace> Faces = new List<RoofFace>();
        public List<RoofLine> Lines = new List<RoofLine>();
        public List<RoofWall> Gables = new List<RoofWall>();
        public List<List<RP>> Blocks = new List<List<RP>>();
        public List<List<RoofPlane>> BlockPlanes = new List<List<RoofPlane>>();   // các mặt mái của mỗi khối
        public double ZWall, ZEave, ZTop;
        public string Note = "";
        /// <summary>z mái tại điểm p: trong mỗi khối chứa p lấy mặt thấp nhất, giữa các khối lấy giá trị cao nhất; NaN nếu ngoài.</summary>
        public double Z(RP p)
        {
            double z = double.NaN;
            for (int i = 0; i < Blocks.Count; i++)
                if (RoofGeo.Inside(Blocks[i], p, 0.5))
                {
                    double h = double.MaxValue;
                    foreach (var pl in BlockPlanes[i]) h = Math.Min(h, pl.Z(p));
                    if (double.IsNaN(z) || h > z) z = h;
                }
            return z;
        }
        /// <summary>
        /// True 3D length: a plan length of 3000 with a rise of 4000 counts as 5000.
        /// </summary>
        public double Length(string kind) { return Lines.Where(l => l.Kind == kind).Sum(l => Math.Sqrt(l.Len * l.Len + (l.ZB - l.ZA) * (l.ZB - l.ZA))); }
    }
}
