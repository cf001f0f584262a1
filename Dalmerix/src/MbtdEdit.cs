using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using PS = Autodesk.AutoCAD.Windows.PaletteSet;

namespace TorvoLia
{
    /// <summary>Khung kéo thả MBTD (tự bố trí): palette chứa MbEditor, nối với PlanState
    /// (bảng Thiết kế), tự lưu bố trí và các tích vẽ lưu kèm file .mbtd.</summary>
    internal static class MbtdEdit
    {
        static PS ps;
        static MbEditor ed;
        static bool open;
        static readonly Guid Id = new Guid("5D7A1C3E-2B84-4F6D-A9E0-71C4B83F2D56");
        // Tích vẽ (UiMem "mbtd_*") lưu trong mục Extra của file .mbtd, khóa bỏ tiền tố "mbtd_".
        static readonly string[] Keys = { "mbtd_furn", "mbtd_label", "mbtd_dim", "mbtd_axes", "mbtd_cut", "mbtd_elev",
            "mbtd_steps", "mbtd_sets", "mbtd_cutn", "mbtd_cutmode", "mbtd_cutlist", "mbtd_elevn" };

        /// <summary>true: không tự lưu bố trí (chạy thử); file mới vào thư mục tạm.</summary>
        internal static bool NoAutoSave;

        /// <summary>Khung đang mở; null khi chưa mở hoặc đã đóng.</summary>
        internal static MbEditor Instance { get { return open ? ed : null; } }

        /// <summary>Mở khung kéo thả: chuyển bảng Thiết kế sang "Tự bố trí", nạp bố trí đang sửa.</summary>
        internal static void Open()
        {
            PlanState.Load();
            if (ps == null) Make();
            MbEditor.AutoPath = NoAutoSave ? null : Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "TorvoLia", "mbtd_tu_luu.mbtd");
            if (MbEditor.AutoPath != null) try { Directory.CreateDirectory(Path.GetDirectoryName(MbEditor.AutoPath)); } catch { }
            open = true;
            PlanState.Editing = true;
            // bố trí đang sửa (nạp từ file / AI / lần mở trước) vào khung
            if (PlanState.Edit != null && !ReferenceEquals(ed.Edit, PlanState.Edit)) { ed.Edit = PlanState.Edit; ed.Canvas.SelectRoom(null); }
            ed.Reload();
            if (ed.Edit != null && ed.Built != null) { PlanState.EditPlan = ed.Built; }
            ps.Visible = true;
            PlanState.Fire();
        }

        /// <summary>Đóng khung, về chế độ máy đề xuất (bố trí tự do vẫn giữ để mở lại).</summary>
        internal static void Close()
        {
            open = false;
            PlanState.Editing = false;
            if (ps != null) try { ps.Visible = false; } catch { }
            PlanState.Fire();
        }

        static void Make()
        {
            ps = new PS("Dalmerix - Khung kéo thả MBTD", Id);
            ps.Style = Autodesk.AutoCAD.Windows.PaletteSetStyles.ShowPropertiesMenu
                     | Autodesk.AutoCAD.Windows.PaletteSetStyles.ShowCloseButton
                     | Autodesk.AutoCAD.Windows.PaletteSetStyles.ShowAutoHideButton;
            ps.MinimumSize = new Size(640, 480);
            ed = new MbEditor { Dock = DockStyle.Fill };
            ed.GetOpt = () => { PlanState.Load(); return PlanState.Opt; };
            ed.GetProposal = () => PlanState.Proposal;
            ed.OnChanged = (e, p) =>
            {
                PlanState.Edit = e; PlanState.EditPlan = p;
                PlanState.EditSig = PlanState.Sig(PlanState.Opt);
                PlanState.EditOpt0 = PlanState.Opt != null ? PlanState.Opt.Clone() : null;
                PlanState.Fire();
            };
            ed.OnDraw = () => DtPalette.Run("MBTDVE");
            ed.ManualCut = () => DtPalette.Run("MBTDMC");
            ed.GetExtra = () => Extra(ed.Edit);
            ed.OnLoaded = Loaded;
            ed.GetDir = () =>
            {
                bool named;
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                try { return MbtdLink.DrawingDir(doc, out named); } catch { return null; }
            };
            ed.GetFlag = PlanState.Flag;
            ed.SetFlag = (k, on) => { PlanState.SetFlag(k, on); PlanState.Fire(); };
            ed.GetLot = () => PlanState.LotPoly;
            ed.GetCutN = () => PlanState.CutN;
            ed.GetDrawCuts = p => PlanState.CutsFor(p);
            MbEditor.FocusHook = on => { try { if (ps.KeepFocus != on) ps.KeepFocus = on; } catch { } };
            ed.AddFlagBoxes();
            ps.Add("Tự bố trí", ed);
            try { ps.Size = new Size(1100, 760); } catch { }
        }

        // Mở file .mbtd trong khung: bảng Thiết kế theo lô / tầng của file, tích vẽ theo Extra.
        static void Loaded(PgOpt o, Dictionary<string, string> extra)
        {
            PlanState.Load();
            PlanState.Opt = o;
            PlanState.OptGen++;
            PlanState.Save();
            var lot = extra != null ? MbLot.FromExtra(extra.TryGetValue("lot", out string l) ? l : null) : null;
            PlanState.LotPoly = lot != null && !PlanLot.IsRect(lot, o.W, o.D, 1.0) ? lot : null;
            ApplyExtra(extra, true);
        }

        /// <summary>Mục Extra của file .mbtd cho bố trí e: các tích vẽ + lô (khi chưa có Doc.Lot).
        /// Giá trị null = xóa khóa cũ trong file.</summary>
        internal static Dictionary<string, string> Extra(PgFree e)
        {
            var x = new Dictionary<string, string>();
            foreach (string k in Keys)
            {
                string v = UiMem.Get(k);
                x[k.Substring(5)] = string.IsNullOrEmpty(v) ? null : v;
            }
            bool docLot = e != null && e.Doc != null && e.Doc.Lot != null && e.Doc.Lot.Poly != null && e.Doc.Lot.Poly.Count >= 3;
            x["lot"] = docLot ? null : MbLot.ToExtra(PlanState.LotPoly);
            return x;
        }

        /// <summary>Đổ tích vẽ trong Extra vào bộ nhớ UI; notify: báo bảng / khung cập nhật.</summary>
        internal static void ApplyExtra(Dictionary<string, string> extra, bool notify)
        {
            if (extra == null) return;
            foreach (string k in Keys)
            {
                string v;
                if (!extra.TryGetValue(k.Substring(5), out v) || v == null) continue;
                if (notify && (v == "0" || v == "1") && k != "mbtd_cutmode") PlanState.SetFlag(k.Substring(5), v == "1");
                else UiMem.Set(k, v);
            }
            if (notify) PlanState.Fire();
        }
    }
}
