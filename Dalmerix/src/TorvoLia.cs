/*
 * Loads the Dalmerix plug-in into AutoCAD and keeps its project data inside each drawing. When the
 * plug-in starts, App hooks the ribbon, prints a greeting and then starts each subsystem one after
 * another, each in its own try block. Storage keeps a Project as a list of text values in one
 * Xrecord under a fixed key of the drawing's named objects dictionary. Load reads that record and
 * rebuilds the Project through Project.Parse. If no record exists, Load can create a blank project
 * and write it back with Save.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using Aco = Autodesk.AutoCAD.Colors;
using Adb = Autodesk.AutoCAD.DatabaseServices;
using Ade = Autodesk.AutoCAD.EditorInput;
using Adi = Autodesk.AutoCAD.ApplicationServices;
using Adr = Autodesk.AutoCAD.Runtime;

namespace TorvoLia
{
    /// <summary>
    /// AutoCAD calls Initialize when the assembly loads and Terminate when it unloads.
    /// </summary>
    public class App : Adr.IExtensionApplication
    {
        public void Initialize()
        {
            try { RibbonHook(); }
            catch (System.Exception ex)
            {
                // A ribbon failure is appended to TorvoLia.log in the temp folder, and the inner
                // empty catch keeps a failed write from escaping Initialize.
                try { File.AppendAllText(Path.Combine(Path.GetTempPath(), "TorvoLia.log"),
                    DateTime.Now + "  RibbonHook: " + ex + Environment.NewLine); } catch { }
            }
            try
            {
                // With no active document, MdiActiveDocument is null and this line throws; the
                // empty catch lets startup go on without the greeting.
                Ade.Editor ed = Adi.Core.Application.DocumentManager.MdiActiveDocument.Editor;
                ed.WriteMessage("\nDalmerix " + Brand.Version +
                    " đã nạp. Lệnh — MÓNG: QLM, MBM, DM, MBA, GM, CTM, KLM, TKM | DẦM: QLD, MBD, DD, GDA, CTD, KLD, TKD | chung: LUOI, TEN, CN, MAU.\n");
            }
            catch { }
            try
            {
                RibbonUi.Log("Khoi dong Dalmerix " + Brand.Version +
                    " | AutoCAD " + Adi.Core.Application.Version +
                    " | " + Path.GetFileName(typeof(App).Assembly.Location));
            }
            catch { }
            // A subsystem that throws is logged and skipped, so each later one still gets its
            // turn, in the order written.
            try { Lic.Init(); } catch (System.Exception le) { RibbonUi.Log("Lic.Init: " + le); }
            try { KcLink.Init(); } catch (System.Exception ke) { RibbonUi.Log("KcLink.Init: " + ke); }
            try { MenuBarUi.Hook(); } catch (System.Exception me) { RibbonUi.Log("MenuBar.Hook: " + me); }
            try { DtPalette.Hook(); } catch (System.Exception pe) { RibbonUi.Log("DtPalette.Hook: " + pe); }
            try { NameMigrate.Hook(); } catch (System.Exception ne) { RibbonUi.Log("NameMigrate.Hook: " + ne); }
            try { LibStore.Init(); } catch (System.Exception xe) { RibbonUi.Log("LibStore.Init: " + xe); }
            try { MbtdWatch.Hook(); } catch (System.Exception we) { RibbonUi.Log("MbtdWatch.Hook: " + we); }
            try { AiBridge.Hook(); }
            catch (System.Exception ai2) { RibbonUi.Log("AiBridge.Hook: " + ai2); }
        }

        private static void RibbonHook() { RibbonUi.Hook(); }
        public void Terminate() { try { LibStore.Shutdown(); } catch { } }
    }

    // ============================================================
    //  LƯU TRỮ: lưu vào bản vẽ hiện tại (NamedObjectsDictionary → XRECORD)
    // ============================================================
    public static class Storage
    {
        /// <summary>
        /// Name of the named objects dictionary entry that holds the serialized project.
        /// </summary>
        private const string KEY = "VNM_DUAN";

        public static Project Load(Adb.Database db, bool createIfMissing = true)
        {
            Project prj = null;
            using (Adb.Transaction tr = db.TransactionManager.StartTransaction())
            {
                Adb.DBDictionary nod = (Adb.DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, Adb.OpenMode.ForRead);
                // Runs on every Load with the same transaction and dictionary, even when the
                // drawing has no project entry.
                SlabRunCmds.LoadEmb(tr, nod);
                if (nod.Contains(KEY))
                {
                    Adb.Xrecord xr = (Adb.Xrecord)tr.GetObject(nod.GetAt(KEY), Adb.OpenMode.ForRead);
                    using (Adb.ResultBuffer rb = xr.Data)
                    {
                        // Each stored value is turned into a string, in stored order, to match
                        // Serialize, which writes every item as DxfCode.Text.
                        if (rb != null)
                            prj = Project.Parse(rb.AsArray().Select(tv => Convert.ToString(tv.Value)).ToList());
                    }
                }
                tr.Commit();
            }
            if (prj == null)
            {
                if (createIfMissing)
                {
                    prj = Project.Blank();
                    // Bản vẽ chưa có dữ liệu: lấy TÊN FILE làm tên việc (trừ tên mặc định acad*/Drawing*).
                    string fn = System.IO.Path.GetFileNameWithoutExtension(db.Filename ?? "");
                    // Example: a drawing saved as KhoA.dwg gets the name KhoA, while Drawing1 or
                    // an empty file name keeps the blank default.
                    if (!string.IsNullOrEmpty(fn) &&
                        !fn.StartsWith("acad", StringComparison.OrdinalIgnoreCase) &&
                        !fn.StartsWith("Drawing", StringComparison.OrdinalIgnoreCase))
                    {
                        prj.S["name"] = fn;
                    }
                    // The read transaction is already committed, so Save opens its own. With
                    // createIfMissing false, Load returns null and the drawing is left unchanged.
                    Save(db, prj);
                }
                // createIfMissing=false: KHÔNG tạo bảng dữ liệu trong bản vẽ.
            }
            return prj;
        }

        public static void Save(Adb.Database db, Project prj)
        {
            using (Adb.Transaction tr = db.TransactionManager.StartTransaction())
            {
                Adb.DBDictionary nod = (Adb.DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, Adb.OpenMode.ForWrite);
                Adb.Xrecord xr;
                if (nod.Contains(KEY))
                {
                    xr = (Adb.Xrecord)tr.GetObject(nod.GetAt(KEY), Adb.OpenMode.ForWrite);
                }
                else
                {
                    // A new record is added to the dictionary and then registered with the
                    // transaction, so it is stored on commit.
                    xr = new Adb.Xrecord();
                    nod.SetAt(KEY, xr);
                    tr.AddNewlyCreatedDBObject(xr, true);
                }
                using (Adb.ResultBuffer rb = new Adb.ResultBuffer(prj.Serialize().Select(
                        s => new Adb.TypedValue((int)Adb.DxfCode.Text, s)).ToArray()))
                {
                    // Setting Data replaces the record's whole previous contents with the current
                    // serialization.
                    xr.Data = rb;
                }
                tr.Commit();
            }
        }
    }
}
