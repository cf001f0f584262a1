/*
 * Bridges AutoCAD LISP to the block-library and Architecture-loader code: LISP functions pass
 * their first string argument to LibStore to open or close library and LISP sources, report loader
 * status to KtGuard, and stamp or read block marks, while the TVNGUON command reads every block's
 * mark and prints a grouped summary. The stamp and mark functions return nil unless Lic.LispOk
 * allows them. All work runs against the active document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;

namespace TorvoLia
{
    // Hàm LISP cho thư viện khối + lệnh khảo sát dấu block thư viện.
    public class LibStoreCmds
    {
        /// <summary>
        /// Scans all arguments and returns the first string-valued one, skipping numbers and other
        /// types; with no arguments or no string it returns null. Example: (vnm-lib-path 5 "abc")
        /// gives "abc".
        /// </summary>
        static string Arg(ResultBuffer args)
        {
            if (args == null) return null;
            foreach (TypedValue tv in args.AsArray())
                if (tv.Value is string) return (string)tv.Value;
            return null;
        }

        [LispFunction("vnm-lib-path")]
        public object LibPath(ResultBuffer args) { return LibStore.Open(Arg(args)); }

        [LispFunction("vnm-lib-close")]
        public object LibClose(ResultBuffer args) { LibStore.Close(Arg(args)); return true; }

        // Mở nguồn LISP của phần Kiến trúc: trả đường dẫn; không có lỗi thì trả nil;
        // có lỗi thì trả danh sách ("ERR" lỗi).
        [LispFunction("vnm-kt-open")]
        public object KtOpen(ResultBuffer args)
        {
            // OpenLisp has three outcomes: a path is returned as is, null with no error becomes
            // nil, and an error becomes a list.
            string err;
            string p = LibStore.OpenLisp(Arg(args), out err);
            if (p != null) return p;
            if (err == null) return null;
            // A two-item list ("ERR" message) lets LISP tell a failure apart from a path string.
            return new ResultBuffer(new TypedValue((int)LispDataType.Text, "ERR"),
                                    new TypedValue((int)LispDataType.Text, err));
        }

        [LispFunction("vnm-kt-close")]
        public object KtClose(ResultBuffer args) { LibStore.Close(Arg(args)); return true; }

        // Trạng thái phần Kiến trúc: (vnm-kt-log trạng-thái chi-tiết) — ghi vào UserData của bản vẽ
        [LispFunction("vnm-kt-log")]
        public object KtLog(ResultBuffer args)
        {
            // Missing arguments become empty strings, and Convert.ToString accepts non-string
            // values, so calling this from LISP with any argument shape still reaches Report.
            TypedValue[] a = args == null ? new TypedValue[0] : args.AsArray();
            string st = a.Length > 0 ? Convert.ToString(a[0].Value) : "";
            string msg = a.Length > 1 ? Convert.ToString(a[1].Value) : "";
            KtGuard.Report(Core.Application.DocumentManager.MdiActiveDocument, st, msg);
            return true;
        }

        // Sau khi chèn block thư viện: đóng dấu các block trong bản vẽ.
        [LispFunction("vnm-lib-stamp")]
        public object LibStamp(ResultBuffer args)
        {
            // Returns nil before any stamping if the licence check fails.
            if (!Lic.LispOk("vnm-lib-stamp")) return null;
            return LibStore.StampAll(Core.Application.DocumentManager.MdiActiveDocument.Database);
        }

        // Dấu của một khối theo tên.
        [LispFunction("vnm-lib-mark")]
        public object LibMark(ResultBuffer args)
        {
            if (!Lic.LispOk("vnm-lib-mark")) return null;
            string nm = Arg(args);
            Database db = Core.Application.DocumentManager.MdiActiveDocument.Database;
            string m = null;
            // The transaction only reads; m stays null when the name is null or not in the block
            // table.
            using (Transaction tx = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
                if (nm != null && bt.Has(nm))
                    m = LibStore.Mark((BlockTableRecord)tx.GetObject(bt[nm], OpenMode.ForRead));
                tx.Commit();
            }
            return m;
        }

        // Lệnh KHẢO SÁT (chỉ đọc): liệt kê block thư viện Dalmerix trong bản vẽ theo dấu.
        [CommandMethod("TVNGUON")]
        public void Nguon()
        {
            Document doc = Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            // Groups block names by their label; ordinal sorting fixes the order of the printed
            // lines.
            SortedDictionary<string, List<string>> dem =
                new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            using (Transaction tx = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId id in bt)
                {
                    BlockTableRecord btr = (BlockTableRecord)tx.GetObject(id, OpenMode.ForRead);
                    // Layout and anonymous records are skipped, and a null mark means the block is
                    // not a library block.
                    if (btr.IsLayout || btr.IsAnonymous) continue;
                    string m = LibStore.Mark(btr);
                    if (m == null) continue;
                    string nhan;
                    // Mark "G" is a block taken directly from the library file; any other mark is
                    // decoded, and a failed decode gets its own label.
                    if (m == "G") nhan = "chưa đóng dấu (block lấy thẳng từ file thư viện)";
                    else
                    {
                        LibCrypt.Mark x = LibCrypt.Unstamp(m);
                        // Example label: a licensed mark with serial 7 prints "giấy phép số 0007",
                        // followed by the machine bytes as Base32 in groups of four and the start
                        // day.
                        nhan = x == null ? "dấu không đọc được (bị sửa?)" :
                            (x.Licensed ? "giấy phép số " + x.Serial.ToString("D4") : "dùng thử")
                            + " — mã máy " + LicCore.Group(LicCore.ToB32(x.Machine), 4)
                            + " — từ ngày " + x.Day.ToString("dd/MM/yyyy");
                    }
                    List<string> ds;
                    // The first block with a new label creates that label's list.
                    if (!dem.TryGetValue(nhan, out ds)) dem[nhan] = ds = new List<string>();
                    ds.Add(btr.Name);
                }
                tx.Commit();
            }
            if (dem.Count == 0) { ed.WriteMessage("\nBản vẽ không có block thư viện Dalmerix có dấu."); return; }
            StringBuilder sb = new StringBuilder("\nBlock thư viện Dalmerix trong bản vẽ:");
            // Each line shows the count and at most six names; with 8 blocks it lists 6 names and
            // then ", …".
            foreach (KeyValuePair<string, List<string>> kv in dem)
                sb.Append("\n  " + kv.Key + ": " + kv.Value.Count + " block (" + string.Join(", ", kv.Value.Take(6)) + (kv.Value.Count > 6 ? ", …" : "") + ")");
            ed.WriteMessage(sb.ToString() + "\n");
        }
    }
}
