using System.Collections.Generic;

namespace TorvoLia
{
    /// <summary>
    /// Một hình đưa lên tờ: khung X0..Y1 trong Model, tỉ lệ Scale (mẫu số). PX/PY là góc dưới trái trên giấy
    /// (mm) do SheetPacker đặt; PW × PH là cỡ trên giấy = khung / tỉ lệ.
    /// </summary>
    public class SheetBox
    {
        public double X0, Y0, X1, Y1, Scale = 1;
        public bool Plan, NewSheet;
        public string Title = "", Group = "", ScaleLabel, ScaleLabel0, OriKey;
        public double PX, PY;
        public double PW { get { return (X1 - X0) / Scale; } }
        public double PH { get { return (Y1 - Y0) / Scale; } }
        public int Order;
        /// <summary>Khoá hình (string), thẻ khung trang (string[]) hoặc SheetArch.Fig.</summary>
        public object Tag;
        /// <summary>Các mảnh {x0, y0, x1, y1, dx, dy, cờ}; null = cả hình là một mảnh.</summary>
        public List<double[]> Parts, HLines, Texts, Heads;
        public List<double> Cuts;
        public double NotesX0, NotesX1, NotesY = double.NaN, TotY = double.NaN;
        /// <summary>Hình gốc khi đây là một đoạn / phần đã tách.</summary>
        public SheetBox Whole;
        /// <summary>Dữ liệu chia bảng theo dòng của SheetPacker (bắt buộc / tuỳ chọn).</summary>
        public object Flow, FlowOpt;
    }

    /// <summary>Một tờ của bộ bản vẽ.</summary>
    public class Sheet
    {
        public List<SheetBox> Boxes = new List<SheetBox>();
        public string No = "", Title = "";
        public Paper Paper;
    }
}
