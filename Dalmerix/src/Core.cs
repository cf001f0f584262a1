/*
 * Plain result records for built elements, with no logic except a segment count: ElemOut gathers
 * lists of solids, openings, rails, component placements, rooms and roofs. Each solid carries an
 * XY footprint ring, inner hole rings and bottom/top heights Z0 and Z1. WallPath holds a point
 * list P, two further point lists R and L, end angles and a closed flag.
 */
using System.Collections.Generic;

namespace TorvoLia
{
    // ---------- kết quả dựng phần tử ----------
    public class ElemSolid
    {
        public int Id;
        public string Kind, Mat;
        public List<double[]> Ring = new List<double[]>();        // footprint XY
        /// <summary>
        /// Each hole is its own list of XY points, in the same form as Ring.
        /// </summary>
        public List<List<double[]>> Holes = new List<List<double[]>>();
        public double Z0, Z1;                                     // đáy/đỉnh
    }
    public class ElemOpenOut
    {
        public int Id, Host;
        public PgOpen Q;
        public double Ang;                  // radian
    }
    public class ElemRailOut
    {
        public int Id;
        public string Style, Mat;
        public List<double[]> Pts = new List<double[]>();
        public double Z0, Z1;               // đáy/đỉnh
        public double T;
    }
    public class ElemCompOut
    {
        public int Id;
        public PgComp C;
        /// <summary>
        /// Scale factors start at 1, so a placement is unscaled unless they are set.
        /// </summary>
        public double X, Y, Z, Ang, SX = 1, SY = 1, SZ = 1;
    }
    public class ElemOut
    {
        public List<ElemSolid> Solids = new List<ElemSolid>();
        public List<ElemOpenOut> Opens = new List<ElemOpenOut>();
        public List<ElemRailOut> Rails = new List<ElemRailOut>();
        public List<ElemCompOut> Comps = new List<ElemCompOut>();
        public List<ElemRoomOut> Rooms = new List<ElemRoomOut>();
        public List<ElemRoofOut> Roofs = new List<ElemRoofOut>();
    }
    public class ElemRoomOut
    {
        public int Id; public string Kind, Name;
        public List<double[]> Poly;
        public double Area, X, Y;        // diện tích, tâm
    }
    public class ElemRoofOut
    {
        public int Id, Kind;
        public bool Gable;
        public List<double[]> Poly;      // footprint
        public double Pitch;
        public double Z;
        public double FallX;
        public double Over = -1, FallY = -1;
        public List<double[]> Eave;
    }

    public class WallPath
    {
        public List<double[]> P = new List<double[]>();
        public List<double[]> R = new List<double[]>(), L = new List<double[]>();
        public double A0, A1;                // góc ở 2 đầu
        public bool Closed;
        /// <summary>
        /// A closed path adds the segment from the last point back to the first: 4 points give 4
        /// segments when closed and 3 when open, and an empty open path gives -1.
        /// </summary>
        public int Segs => Closed ? P.Count : P.Count - 1;
    }
}
