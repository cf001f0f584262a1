using System;
using System.Globalization;

namespace TorvoLia
{
    /// <summary>
    /// 2-D point or vector of the MEP (điện nước) module, in drawing units (mm). A struct, so
    /// default(DnPt) is (0,0) and DnPt? marks "no point".
    /// </summary>
    public struct DnPt
    {
        public double X, Y;
        public DnPt(double x, double y) { X = x; Y = y; }

        public static DnPt operator +(DnPt a, DnPt b) { return new DnPt(a.X + b.X, a.Y + b.Y); }
        public static DnPt operator -(DnPt a, DnPt b) { return new DnPt(a.X - b.X, a.Y - b.Y); }
        public static DnPt operator -(DnPt a) { return new DnPt(-a.X, -a.Y); }
        public static DnPt operator *(DnPt a, double k) { return new DnPt(a.X * k, a.Y * k); }
        public static DnPt operator *(double k, DnPt a) { return new DnPt(a.X * k, a.Y * k); }

        public double Len { get { return Math.Sqrt(X * X + Y * Y); } }
        public double Dist(DnPt b) { return (this - b).Len; }
        /// <summary>Angle of the vector in radians, −π..π.</summary>
        public double Ang { get { return Math.Atan2(Y, X); } }
        /// <summary>Unit vector; a zero vector stays (0,0).</summary>
        public DnPt Unit { get { double l = Len; return l < 1e-12 ? new DnPt(0, 0) : new DnPt(X / l, Y / l); } }
        /// <summary>Turned 90° counter-clockwise.</summary>
        public DnPt Perp { get { return new DnPt(-Y, X); } }

        public static double Dot(DnPt a, DnPt b) { return a.X * b.X + a.Y * b.Y; }
        public static double Cross(DnPt a, DnPt b) { return a.X * b.Y - a.Y * b.X; }
        /// <summary>Unit vector at angle a (radians).</summary>
        public static DnPt Dir(double a) { return new DnPt(Math.Cos(a), Math.Sin(a)); }

        /// <summary>"x,y" rounded to whole units, invariant culture (probe and DEVS output).</summary>
        public override string ToString()
        {
            return X.ToString("0", CultureInfo.InvariantCulture) + "," + Y.ToString("0", CultureInfo.InvariantCulture);
        }
    }
}
