/*
 * Plain data record for one finding: severity level, text, a flag, coordinates and size.
 */
namespace TorvoLia
{
    public class Finding
    {
        public int    Level;   // 0=Lỗi, 1=Cảnh báo, 2=Lưu ý
        public string Text;
        public bool   Has;
        public double X, Y;
        public double Size = 3000;

        /// <summary>
        /// Labels in order for the Level values 0, 1 and 2.
        /// </summary>
        public static readonly string[] Names = { "Lỗi", "Cảnh báo", "Lưu ý" };
    }
}
