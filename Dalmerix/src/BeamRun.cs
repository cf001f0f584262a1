using System.Collections.Generic;

namespace TorvoLia
{
    /// <summary>Một thanh thép chạy liên tục suốt các nhịp dầm.</summary>
    public class BeamRun
    {
        public string Key;
        public Bar Bar;                // thanh mẫu
        public int Band;
        public bool Top;
        public bool CanSplit;
        public double D;               // đường kính
        public double X1, X2, LegL, LegR, Lap;
        public List<double> CA = new List<double>();
        public List<double> CB = new List<double>();
        public List<BeamPiece> PA = new List<BeamPiece>();
        public List<BeamPiece> PB = new List<BeamPiece>();
        public int N, NA, NB;
        /// <summary>
        /// Split is true as soon as CA holds any position.
        /// </summary>
        public bool Split { get { return CA.Count > 0; } }
        /// <summary>
        /// Example: LegL 300, X1 0, X2 6000 and LegR 300 give 6600.
        /// </summary>
        public double Dev { get { return LegL + (X2 - X1) + LegR; } }   // chiều dài phát triển thanh liên tục
    }

    public class BeamPiece
    {
        public double X0, X1, H0, H1;
        public Bar Bar;
        public bool Out;
        public List<double[]> K;
    }
}
