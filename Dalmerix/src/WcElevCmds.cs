using Autodesk.AutoCAD.DatabaseServices;

namespace TorvoLia
{
    // Móc quên trạng thái theo bản vẽ của phần cao độ WC: khi bản vẽ đóng / mở lại (KcLink) và khi block
    // thư viện được nạp lại (CNTV). Phần này chưa giữ trạng thái nào trong mã nguồn hiện có, nên chưa có gì để quên.
    public static class WcElevCmds
    {
        public static void Forget(Database db) { }

        public static void ForgetStates(Database db) { }
    }
}
