using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    /// <summary>One room of a floor: its outline (KT_ROOM region), name and kind.</summary>
    public class DnRoom
    {
        public int Id;
        public string Name = "";
        public string Kind = "";              // DnText.RoomKind: PN, WC, BEP, KHACH, HALL, BAL…
        public List<DnPt> Poly = new List<DnPt>();
        public double[] LabelBox;             // extents of the room label (x0, y0, x1, y1), may be null

        bool done;
        double x0, y0, x1, y1, area;
        DnPt center;

        /// <summary>
        /// Cleans the outline (repeated corners within 1 unit dropped) and caches its extents, area
        /// and centre. Run again after Poly changes; the readers below run it once on first use.
        /// </summary>
        public void Fix()
        {
            var c = new List<DnPt>();
            foreach (DnPt p in Poly) if (c.Count == 0 || c[c.Count - 1].Dist(p) >= 1) c.Add(p);
            while (c.Count > 1 && c[0].Dist(c[c.Count - 1]) < 1) c.RemoveAt(c.Count - 1);
            Poly = c;
            if (c.Count == 0) { x0 = y0 = x1 = y1 = area = 0; center = default(DnPt); done = true; return; }
            x0 = c.Min(p => p.X); y0 = c.Min(p => p.Y); x1 = c.Max(p => p.X); y1 = c.Max(p => p.Y);
            // Drawing units are mm, so the area is kept in m².
            area = Math.Abs(DnGeo.Area(c)) / 1e6;
            done = true;
            center = DnGeo.Centroid(c);
            if (!Contains(center)) center = Inner(c, center.Y, (y0 + y1) / 2);
        }

        // A point inside a concave outline: the middle of the widest inside stretch of a
        // horizontal line at the centroid height (or at mid height when that one misses).
        static DnPt Inner(List<DnPt> c, params double[] ys)
        {
            foreach (double y in ys)
            {
                var xs = new List<double>();
                for (int i = 0, n = c.Count; i < n; i++)
                {
                    DnPt a = c[i], b = c[(i + 1) % n];
                    if ((a.Y > y) != (b.Y > y)) xs.Add(a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y));
                }
                xs.Sort();
                double bw = 0, bx = double.NaN;
                for (int i = 0; i + 1 < xs.Count; i += 2)
                    if (xs[i + 1] - xs[i] > bw) { bw = xs[i + 1] - xs[i]; bx = (xs[i] + xs[i + 1]) / 2; }
                if (!double.IsNaN(bx)) return new DnPt(bx, y);
            }
            return DnGeo.Centroid(c);
        }

        public double X0 { get { if (!done) Fix(); return x0; } }
        public double Y0 { get { if (!done) Fix(); return y0; } }
        public double X1 { get { if (!done) Fix(); return x1; } }
        public double Y1 { get { if (!done) Fix(); return y1; } }
        /// <summary>Floor area, m².</summary>
        public double Area { get { if (!done) Fix(); return area; } }
        /// <summary>Centroid, or a point inside when the centroid falls outside a concave room.</summary>
        public DnPt Center { get { if (!done) Fix(); return center; } }

        /// <summary>Point-in-polygon by ray crossing (even-odd).</summary>
        public bool Contains(DnPt p)
        {
            if (!done) Fix();
            if (Poly.Count < 3 || p.X < x0 || p.X > x1 || p.Y < y0 || p.Y > y1) return false;
            bool inside = false;
            for (int i = 0, n = Poly.Count, j = n - 1; i < n; j = i++)
            {
                DnPt a = Poly[i], b = Poly[j];
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < a.X + (p.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y)) inside = !inside;
            }
            return inside;
        }

        /// <summary>Balcony, roof terrace, yard: open to the weather.</summary>
        public bool Outdoor { get { return Kind == "BAL" || Kind == "STHUONG" || Kind == "SAN"; } }
        /// <summary>Hall, lobby and stair: rooms one walks through.</summary>
        public bool Circulation { get { return Kind == "HALL" || Kind == "THANG"; } }
    }

    /// <summary>
    /// A door or window opening (KT_OPENING block): A and B are its two ends on the wall line, T
    /// the wall thickness. RoomP is the room on the +Nw side, RoomN the one on the −Nw side.
    /// </summary>
    public class DnDoor
    {
        public string Name = "";
        public DnPt A, B;
        public double T = 200;
        public bool Window;
        public bool Main;                     // between indoors and outdoors (or the outside)
        public DnPt N;                        // swing side (±Nw), (0,0) when unknown
        public int Hinge = -1;                // 0 at A, 1 at B, 2 both (double leaf), −1 unknown
        public int RoomP = -1, RoomN = -1;

        public double W { get { return A.Dist(B); } }
        public DnPt Mid { get { return (A + B) * 0.5; } }
        /// <summary>Unit normal of the wall at the opening (A→B turned counter-clockwise).</summary>
        public DnPt Nw { get { return (B - A).Unit.Perp; } }
        /// <summary>The room on the other side of the opening from room, or −1.</summary>
        public int Other(int room) { return room == RoomP ? RoomN : room == RoomN ? RoomP : -1; }
        /// <summary>+1 when room lies on the +Nw side, −1 on the −Nw side.</summary>
        public int SideOf(int room) { return room == RoomN && room != RoomP ? -1 : 1; }
    }

    /// <summary>
    /// A fixed item read from a furniture/equipment block: C is its centre, Back the unit vector
    /// toward the wall it stands against, W its width along the wall and D its depth.
    /// </summary>
    public class DnItem
    {
        public string Type = "";              // DnText.ItemType: LAVABO, BON_CAU, SEN, TUBEP, GIUONG…
        public string Name = "";              // block name
        public DnPt C;
        public DnPt Back = new DnPt(0, 1);
        public double W, D;
        public int Room = -1;
        public int Side = 1;                  // L-shaped counter: side of the leg (±1)

        /// <summary>Middle of the back face, on the wall.</summary>
        public DnPt Wall { get { return C + Back * (D / 2); } }
        /// <summary>Along the wall: Back turned clockwise (the block's X axis for an unmirrored insert).</summary>
        public DnPt Along { get { return new DnPt(Back.Y, -Back.X); } }
    }

    /// <summary>A water-using fixture with its supply/drain points and the stacks it joins.</summary>
    public class DnFix
    {
        public string Type = "";
        public int Floor, Room = -1;
        public DnPt C, Wall, Back, Along;
        public double W, D;
        public DnFixSpec Spec;
        public DnPt ColdAt, HotAt, DrainAt;   // supply and drain points
        public string Stack = "";             // drain stack code (TX1, TR2, TM1, "HG@x,y" = straight to a pit)
        public string Supply = "";            // cold supply stack code (TC1…)
        public bool Hot;                      // fed from a water heater
    }

    /// <summary>A point symbol of the plumbing plans (valve, stub-out, floor drain, pit…).</summary>
    public class DnMark
    {
        public string Code = "";              // VAN, DCL, DCN, PHEU, DT, HG
        public int Floor;
        public DnPt P;
        public double Rot;
        public char Sys;                      // C cold, N hot, X soil, R waste, M rain
        public string Note = "";
    }

    /// <summary>One horizontal pipe run on a floor.</summary>
    public class DnPipe
    {
        public string Sys = "";               // C, N, X, R, M
        public int Floor;
        public List<DnPt> Pts = new List<DnPt>();
        public double D;                      // diameter, mm
        public double Slope;                  // drains only
        public string Label = "";
        public DnPt LabelAt;
        public double LabelRot;
    }

    /// <summary>A riser (stack) through floors Z0..Z1 at local point L of every floor.</summary>
    public class DnStack
    {
        public string Code = "";              // TC1, TX1, TR1, TH1, TM1…
        public string Sys = "";               // C supply, X soil, R waste, H vent, M rain
        public int Col;                       // group: WC core, 100+ rain, 200+ own waste stack
        public DnPt L;
        public int Z0, Z1;
        public bool Kept;                     // position taken from the drawing (moved by hand)
        public Dictionary<int, double> D = new Dictionary<int, double>();   // diameter by floor
        public double Dmax { get { return D.Count > 0 ? D.Values.Max() : 0; } }
    }

    public class DnPlumbResult
    {
        public List<DnFloor> Floors = new List<DnFloor>();
        public List<DnFix> Fix = new List<DnFix>();
        public List<DnStack> Stacks = new List<DnStack>();
        public List<DnPipe> Pipes = new List<DnPipe>();
        public List<DnMark> Marks = new List<DnMark>();
        public List<string> Notes = new List<string>();
        public Dictionary<string, int> HeaterOf = new Dictionary<string, int>();   // "floor:room" → heaters
    }
}
