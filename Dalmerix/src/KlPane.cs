using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TorvoLia
{
    /// <summary>Tab "Khối lượng": xuất khối lượng kiến trúc ra Excel (KLKT / KLKTCN / SKL) và file đã xuất
    /// của bản vẽ; các hộp thoại trát - sơn (TSON, TNGOAI) do LISP bày bên dưới, các lệnh còn lại ở LỆNH KHÁC.</summary>
    internal class KlPane : GroupPane
    {
        private static readonly HashSet<string> Mine = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "KLKT", "KLKTCN", "SKL" };
        private readonly List<Control> top = new List<Control>();
        private readonly Label file = new Label { AutoSize = true, MaximumSize = new Size(300, 0), Margin = new Padding(4, 2, 4, 4) };

        public KlPane() : base("Khối lượng")
        {
            file.ForeColor = DtPalette.Dim;
            T(Header("KHỐI LƯỢNG KIẾN TRÚC → EXCEL"));
            T(Grid(new[] { CmdButton("KLKT"), CmdButton("KLKTCN"), CmdButton("SKL") }, 2));
            T(file);
            Label note = new Label { Text = "KLKT: sheet Tổng hợp + KL chi tiết theo tầng / bản vẽ. KLKTCN ghi đè file đã xuất lần trước của bản vẽ. Trước khi xuất: gán cao / tầng cho tường (GCAO), trát - sơn phòng (TSON), mặt ngoài (TNGOAI); SKL soát phần còn thiếu.", ForeColor = DtPalette.Dim, AutoSize = true, MaximumSize = new Size(300, 0), Margin = new Padding(4, 6, 4, 4) };
            T(note);
            Resize += delegate
            {
                Size w = new Size(Math.Max(120, ClientSize.Width - 24), 0);
                note.MaximumSize = w; file.MaximumSize = w;
            };
            // The exported file belongs to the drawing, so it is read again each time the tab shows.
            VisibleChanged += delegate { if (Visible) ShowFile(); };
            ShowFile();
            Relayout();
        }

        private Control T(Control c) { c.Dock = DockStyle.Fill; top.Add(c); return c; }
        protected override IEnumerable<Control> Extra() { return top; }
        protected override bool Placed(string cmd) { return Mine.Contains(cmd); }

        /// <summary>File Excel KLKT đã ghi cho bản vẽ đang mở (Project "xlFileKienTruc", KtXlsx); null khi chưa xuất.</summary>
        internal static string Exported()
        {
            string f = null;
            try
            {
                var doc = AcAp.DocumentManager.MdiActiveDocument;
                var prj = doc == null ? null : Storage.Load(doc.Database, false);
                if (prj != null) prj.S.TryGetValue("xlFileKienTruc", out f);
            }
            catch (Exception e) { RibbonUi.Log("BLV KL: " + e.Message); }
            return f;
        }

        private void ShowFile()
        {
            string f = Exported();
            file.Text = string.IsNullOrWhiteSpace(f) ? "Bản vẽ chưa xuất Excel khối lượng kiến trúc."
                : "File đã xuất: " + f + (File.Exists(f) ? "" : " (không còn tệp — KLKTCN sẽ hỏi chỗ lưu)");
        }
    }
}
