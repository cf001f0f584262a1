using System.Collections.Generic;
using System.IO.Compression;

namespace TorvoLia
{
    // ========================================================================
    //  Sinh mặt bằng TỰ ĐỘNG — thuật toán dạng SLICING:
    //  cắt các dải phòng, mỗi dải cắt ngang mặt bằng thành các ô.
    //  Kiểm tra = luận cứ sư phạm (mã + câu); chỉ kiểm tra CỨNG mới trừ
    //  điểm & ngưỡng độ hài hoà để sinh lại.
    // ========================================================================
    public static partial class PlanGen
    {
        private class Cs
        {
            public string K; public double W, Min; public bool U, E;
            /// <summary>
            /// U and E are not set here, so every new cell starts with both false.
            /// </summary>
            public Cs(string k, double w, double min) { K = k; W = w; Min = min; }
        }
        private partial class Band
        {
            public string Id; public double Min, Tgt, Max; public bool Out;
            public List<Cs> Cells = new List<Cs>();
            /// <summary>
            /// Every band starts with weight 1; the constructor takes no weight.
            /// </summary>
            public double Wt = 1;
            /// <summary>
            /// Min, Tgt and Max are stored as given, with no check that they are in order.
            /// </summary>
            public Band(string id, double min, double tgt, double max)
            { Id = id; Min = min; Tgt = tgt; Max = max; }
        }
    }
}
