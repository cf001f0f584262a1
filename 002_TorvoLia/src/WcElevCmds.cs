using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace TorvoLia
{
    // Bộ nhớ tạm theo bản vẽ của phần cao độ WC: quên khi bản vẽ đóng / mở lại (KcLink)
    // và khi block thư viện được nạp lại (CNTV) — trạng thái block cũ không còn đúng.
    public static class WcElevCmds
    {
        /// <summary>Trạng thái đã đọc của từng block chèn, theo bản vẽ.</summary>
        public static readonly Dictionary<Database, Dictionary<ObjectId, string>> States = new Dictionary<Database, Dictionary<ObjectId, string>>();

        public static void Forget(Database db)
        {
            if (db != null) States.Remove(db);
        }

        public static void ForgetStates(Database db)
        {
            Dictionary<ObjectId, string> s;
            if (db != null && States.TryGetValue(db, out s)) s.Clear();
        }
    }
}
