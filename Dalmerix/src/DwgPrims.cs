using System.Collections.Generic;

namespace TorvoLia
{
    /// <summary>
    /// One device-independent drawing entity of a Dwg. T picks the kind: L line (X1,Y1)-(X2,Y2);
    /// P polyline Pts, closed when Cl; C circle and D filled dot at (X1,Y1) radius R; T text S at
    /// (X1,Y1), height H, Ha l/c/r, Va b/m/t, Rot in degrees, Bold; X hatch of Pts with pattern Pat,
    /// scale Sc and angle Ang (degrees); K bar-mark bubble of radius R beside (X1,Y1), number Pat,
    /// label S, shelf side Ha ('r' = bubble right), Va '0' one line, '1'/'2' label lines; H / V
    /// horizontal / vertical dimension of X1..X2 (Y1..Y2) with its line at Y2 (X2), measured value
    /// times Lf (0 = 1); S solid triangle Pts. Ly is the Dwg layer code, Lt the linetype
    /// (DASHED, CENTER) and K the parameter key of a dimension or text.
    /// </summary>
    public class E
    {
        public char T;
        public double X1, Y1, X2, Y2, H, R, Rot, Ang, Sc, Lf;
        public List<double[]> Pts;
        public bool Cl;
        public string Ly, Lt, S, Pat, K;
        public char Ha, Va;
        public bool Bold;
    }

    /// <summary>
    /// A callout target for Dwg.Callouts and its twins: the bar point (Tx,Ty), more points of the same
    /// group in More, the mark No and label Lab. Ly is the shelf height the layout picks; Py, when
    /// not NaN, is the preferred shelf height (a pier leader).
    /// </summary>
    public class Co
    {
        public double Tx, Ty, Ly, Py = double.NaN;
        public object No;
        public string Lab;
        public List<double[]> More = new List<double[]>();
        public Co(double tx, double ty, object no, string lab) { Tx = tx; Ty = ty; No = no; Lab = lab; }
        // A group of bars under one mark: the first point is the target, the rest go to More.
        public static Co Group(List<double[]> pts, string no, string lab)
        {
            var c = new Co(pts[0][0], pts[0][1], no, lab);
            for (int i = 1; i < pts.Count; i++) c.More.Add(new[] { pts[i][0], pts[i][1] });
            return c;
        }
    }

    /// <summary>Bounding box grown point by point; Empty until the first Add.</summary>
    public class Bnd
    {
        public double X0 = double.MaxValue, Y0 = double.MaxValue, X1 = double.MinValue, Y1 = double.MinValue;
        public bool Empty { get { return X0 > X1 || Y0 > Y1; } }
        public double W { get { return Empty ? 0 : X1 - X0; } }
        public double Ht { get { return Empty ? 0 : Y1 - Y0; } }
        public void Add(double x, double y)
        {
            if (x < X0) X0 = x; if (x > X1) X1 = x;
            if (y < Y0) Y0 = y; if (y > Y1) Y1 = y;
        }
    }
}
