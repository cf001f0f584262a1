/*
 * Registers the plugin's short AutoCAD commands and keeps a table of command names with Vietnamese
 * descriptions. Each handler builds a fresh instance of a worker class (UiCmds, PlanCmds, Cmds,
 * BeamCmds or RibbonCmds) and calls one method on it, so no instance state carries from one run to
 * the next. Static UiCmds.PresetLay is the exception, since it is set here before a dialog opens.
 */
using Autodesk.AutoCAD.Runtime;

namespace TorvoLia {
    public class ShortCmds {
        /// <summary>
        /// Each inner array is a pair: index 0 is the command name typed at the prompt, index 1 is
        /// its description.
        /// </summary>
        public static readonly string[][] List = new string[][] {
            new string[]{"QLM","Quản lý móng (hộp thoại)"},
            new string[]{"LUOI","Lưới trục (chung KT + KC; layer kết cấu)"},
            new string[]{"LUOIKT","Lưới trục (chung KT + KC; layer kiến trúc)"},
            new string[]{"TRUC","Vẽ một trục: 2 điểm, có bóng số"},
            new string[]{"MBM","Vẽ nhanh mặt bằng móng"},
            new string[]{"DM","Đặt móng đơn / đài cọc"},
            new string[]{"MBA","Vẽ đoạn móng băng"},
            new string[]{"GM","Vẽ giằng móng"},
            new string[]{"GMB","Giao móng băng (cắt nét chỗ giao)"},
            new string[]{"CTM","Vẽ chi tiết móng"},
            new string[]{"CTMN","Vẽ chi tiết nhiều móng"},
            new string[]{"KLM","Khối lượng móng → Excel / CAD"},
            new string[]{"TKM","Bảng thống kê thép móng → CAD"},
            new string[]{"QLD","Quản lý dầm (hộp thoại)"},
            new string[]{"MBD","Vẽ nhanh mặt bằng dầm"},
            new string[]{"DD", "Đặt dầm"},
            new string[]{"GDA","Giao dầm (cắt nét chỗ giao, chỗ cột)"},
            new string[]{"CTD","Vẽ chi tiết dầm"},
            new string[]{"CTDN","Vẽ chi tiết nhiều dầm"},
            new string[]{"KLD","Khối lượng dầm → Excel / CAD"},
            new string[]{"TKD","Bảng thống kê thép dầm → CAD"},
            new string[]{"TEN","Đổi tên đối tượng được chọn"},
            new string[]{"CN","Cập nhật ký hiệu, chi tiết, bảng"},
            new string[]{"MAU","Tạo bản vẽ mẫu"},
            new string[]{"RIB","Hiện lại tab Ribbon"},
            new string[]{"BQ","Bản quyền: mã máy, dùng thử, nhập mã kích hoạt"}
        };
        /// <summary>
        /// Modal commands like this one run only when no other command is active, which suits the
        /// commands that open dialogs.
        /// </summary>
        [CommandMethod("QLM", CommandFlags.Modal)] public void QLM() { new UiCmds().Main(); }
        /// <summary>
        /// PresetLay is static and must be set before LuoiDlg runs, because the dialog is opened on
        /// a new UiCmds instance. LUOI and LUOIKT differ only in this value, "KC" versus "KT".
        /// </summary>
        [CommandMethod("LUOI", CommandFlags.Modal)] public void LUOI() { UiCmds.PresetLay = "KC"; new UiCmds().LuoiDlg(); }
        [CommandMethod("LUOIKT", CommandFlags.Modal)] public void LUOIKT() { UiCmds.PresetLay = "KT"; new UiCmds().LuoiDlg(); }
        [CommandMethod("MBM", CommandFlags.Modal)] public void MBM() { new PlanCmds().MatBang(); }
        [CommandMethod("DM")] public void DM() { new Cmds().DatMong(); }
        [CommandMethod("MBA")] public void MBA() { new Cmds().MongBang(); }
        [CommandMethod("GM")] public void GM() { new Cmds().Giang(); }
        [CommandMethod("GMB")] public void GMB() { new PlanCmds().GiaoBang(); }
        [CommandMethod("CTM")] public void CTM() { new Cmds().ChiTiet(); }
        [CommandMethod("CTMN")] public void CTMN() { new Cmds().ChiTietNhieu(); }
        /// <summary>
        /// UsePickSet gives the command access to objects the user selected before starting it, so
        /// quantities can be taken from a preselection.
        /// </summary>
        [CommandMethod("KLM", CommandFlags.UsePickSet)] public void KLM() { new Cmds().KhoiLuong(); }
        [CommandMethod("TKM", CommandFlags.UsePickSet)] public void TKM() { new Cmds().ThepCad(); }

        /// <summary>
        /// The beam commands follow the same pattern as the foundation commands above, but all go
        /// through BeamCmds.
        /// </summary>
        [CommandMethod("QLD", CommandFlags.Modal)] public void QLD() { new BeamCmds().QuanLy(); }
        [CommandMethod("MBD", CommandFlags.Modal)] public void MBD() { new BeamCmds().MatBang(); }
        [CommandMethod("DD")] public void DD() { new BeamCmds().Dat(); }
        [CommandMethod("GDA")] public void GDA() { new BeamCmds().GiaoDam(); }
        [CommandMethod("CTD")] public void CTD() { new BeamCmds().ChiTiet(); }
        [CommandMethod("CTDN")] public void CTDN() { new BeamCmds().ChiTietNhieu(); }
        [CommandMethod("KLD", CommandFlags.UsePickSet)] public void KLD() { new BeamCmds().KhoiLuong(); }
        [CommandMethod("TKD", CommandFlags.UsePickSet)] public void TKD() { new BeamCmds().ThepCad(); }

        /// <summary>
        /// UsePickSet lets the rename work on objects selected before the command starts.
        /// </summary>
        [CommandMethod("TEN", CommandFlags.UsePickSet)] public void TEN() { new Cmds().DoiTen(); }
        [CommandMethod("CN")] public void CN() { new Cmds().CapNhat(); }
        [CommandMethod("MAU")] public void MAU() { new Cmds().Mau(); }
        [CommandMethod("RIB")] public void RIB() { new RibbonCmds().TaoRibbon(); }
    }
}
