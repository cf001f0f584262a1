/*
 * Refreshes the library block definitions in the active drawing from the library folder without
 * reinserting their inserts. It first gathers the names of ordinary block definitions in the
 * drawing. For each library key it reads that drawing into a side database and picks definitions
 * whose names the drawing already has and that no earlier key has refreshed. It records the
 * editable dynamic properties of every dynamic insert of those blocks, clones the definitions over
 * with Replace, and writes the values back. It then stamps library blocks, calls the Furnish and
 * WcElevCmds forget methods on the drawing, and regenerates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using DR = Autodesk.AutoCAD.DatabaseServices;

namespace TorvoLia
{
    public class LibRefreshCmds
    {
        // Cập nhật các block thư viện trong bản vẽ theo bản thư viện hiện tại.
        // KHÔNG chèn lại bản chèn block động: dùng WblockCloneObjects (Replace),
        // chép định nghĩa đè lên định nghĩa cũ. Bản chèn nhờ thế tự ăn bản vẽ
        // mới, còn giữ nguyên vị trí / góc / tỉ lệ + thông số động.
        [CommandMethod("CNTV", CommandFlags.Modal)]
        public void Cntv()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            DR.Database db = doc.Database;
            Editor ed = doc.Editor;
            string dir = FurnLib.Dir();
            if (dir == null || !Directory.Exists(dir)) { ed.WriteMessage("\nKhông thấy thư viện block (Block Library\\By Category)."); return; }
            try
            {
                // Names are compared case-insensitively, and anonymous, layout, xref and dependent
                // records are left out, so only plain named definitions can be replaced.
                var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (DR.Transaction tr = db.TransactionManager.StartTransaction())
                {
                    DR.BlockTable bt = (DR.BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    foreach (ObjectId id in bt)
                    {
                        DR.BlockTableRecord btr = (DR.BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                        if (btr.IsAnonymous || btr.IsLayout || btr.IsFromExternalReference || btr.IsDependent) continue;
                        have.Add(btr.Name);
                    }
                    tr.Commit();
                }
                // The first key that supplies a name wins, because Keys returns keys sorted
                // case-insensitively. If A.dwg and B.dwg both hold "Chair", only A's copy is
                // cloned.
                var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int restored = 0;
                foreach (string key in LibStore.Keys())
                {
                    // The database is empty and has no document, and the finally below disposes it
                    // whether the key succeeds or is skipped.
                    DR.Database src = new DR.Database(false, true);
                    try
                    {
                        // Read returns false when LibStore.Open gives no usable path, and the key
                        // is skipped silently. A read that throws is logged and skipped, so one
                        // bad file does not stop the rest.
                        try { if (!LibStore.Read(src, key)) continue; }
                        catch (System.Exception ex) { RibbonUi.Log("CNTV: không đọc được " + key + ": " + ex.Message); continue; }
                        var ids = new DR.ObjectIdCollection();
                        var names = new List<string>();
                        using (DR.Transaction tr = src.TransactionManager.StartTransaction())
                        {
                            DR.BlockTable bt = (DR.BlockTable)tr.GetObject(src.BlockTableId, OpenMode.ForRead);
                            foreach (ObjectId id in bt)
                            {
                                var btr = (DR.BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                                // Xref and dependent records need no filter here, because only
                                // names already in have pass the next test.
                                if (btr.IsAnonymous || btr.IsLayout) continue;
                                if (!have.Contains(btr.Name)) continue;
                                if (done.Contains(btr.Name)) continue;
                                ids.Add(id); names.Add(btr.Name);
                            }
                            tr.Commit();
                        }
                        // If no name matches, nothing is saved or cloned for this key.
                        if (ids.Count == 0) continue;
                        // Save runs before cloning, so the captured values are the ones set on the
                        // inserts under the old definition.
                        var saved = Save(db, new HashSet<string>(names, StringComparer.OrdinalIgnoreCase));
                        Furnish.PreClone();
                        // The flag stays set only while the clone runs, and the finally clears it
                        // even if WblockCloneObjects throws.
                        Furnish.Importing = true;
                        try
                        {
                            using (var map = new IdMapping())
                            {
                                // Replace overwrites the same-named block table records in db, so
                                // existing inserts keep their ObjectIds and now point to the new
                                // geometry.
                                src.WblockCloneObjects(ids, db.BlockTableId, map, DuplicateRecordCloning.Replace, false);
                                Furnish.CopyDrawOrder(src, db, map);
                            }
                        }
                        finally { Furnish.Importing = false; }
                        // restored adds up, across all keys, the inserts that Restore reached
                        // without an exception.
                        restored += Restore(db, saved);
                        // Names are marked done only after the clone and restore finished, so a
                        // key that throws earlier leaves its names open for a later key.
                        foreach (string n in names) done.Add(n);
                        RibbonUi.Log("CNTV: " + Path.GetFileName(key) + " -> " + string.Join(", ", names) + " (" + saved.Count + " bản chèn động)");
                    }
                    finally { if (src != null) src.Dispose(); }
                }
                // StampAll rewrites XData only on definitions whose mark is "G", so it runs only
                // when something was refreshed.
                if (done.Count > 0) LibStore.StampAll(db);
                Furnish.Forget(db); WcElevCmds.ForgetStates(db); ed.Regen();
                if (done.Count == 0) ed.WriteMessage("\nBản vẽ không có block nào của thư viện Dalmerix.");
                else ed.WriteMessage("\nĐã cập nhật {0} block thư viện theo bản mới ({1} bản chèn block động giữ nguyên thông số / hình chiếu). Mặt cắt, mặt đứng, chi tiết WC đã vẽ: gõ CNMC để vẽ lại theo block mới.", done.Count, restored);
            }
            catch (System.Exception ex) { ed.WriteMessage("\nLỗi cập nhật thư viện: " + ex.Message); RibbonUi.Log("CNTV: " + ex); }
        }

        /// <summary>
        /// Holds one dynamic insert: its ObjectId and its writable property name/value pairs in
        /// collection order.
        /// </summary>
        private class Saved
        {
            public ObjectId Ref;
            public List<KeyValuePair<string, object>> Props = new List<KeyValuePair<string, object>>();
        }

        // Ghi nhận mọi bản chèn động của block thư viện trong bản vẽ.
        private static List<Saved> Save(DR.Database db, HashSet<string> names)
        {
            var list = new List<Saved>();
            using (DR.Transaction tr = db.TransactionManager.StartTransaction())
            {
                DR.BlockTable bt = (DR.BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId id in bt)
                {
                    var btr = (DR.BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    if (btr.IsAnonymous && !btr.IsLayout) continue;   // bỏ block nặc danh; giữ không gian mô hình / giấy và định nghĩa block
                    foreach (ObjectId rid in btr)
                    {
                        // Checking the DXF class name first avoids opening every non-insert
                        // entity.
                        if (rid.ObjectClass.DxfName != "INSERT") continue;
                        var br = tr.GetObject(rid, OpenMode.ForRead) as DR.BlockReference;
                        if (br == null || !br.IsDynamicBlock) continue;
                        // DynamicBlockTableRecord points to the named dynamic definition rather
                        // than the anonymous per-insert one, so its name can be matched against
                        // the refreshed names.
                        var dyn = (DR.BlockTableRecord)tr.GetObject(br.DynamicBlockTableRecord, OpenMode.ForRead);
                        if (!names.Contains(dyn.Name)) continue;
                        var s = new Saved { Ref = rid };
                        foreach (DR.DynamicBlockReferenceProperty p in br.DynamicBlockReferencePropertyCollection)
                        {
                            // Read-only properties are left out because Restore could not set them
                            // back.
                            if (p.ReadOnly) continue;
                            if (p.PropertyName == "Origin") continue;   // không đặt lại Origin
                            s.Props.Add(new KeyValuePair<string, object>(p.PropertyName, p.Value));
                        }
                        list.Add(s);
                    }
                }
                tr.Commit();
            }
            return list;
        }

        /// <summary>
        /// Reopens each saved insert for write in one transaction, calls ResetBlock so it follows
        /// the new definition, then reapplies the saved values. It returns the number of inserts
        /// handled without an exception.
        /// </summary>
        private static int Restore(DR.Database db, List<Saved> saved)
        {
            int ok = 0;
            using (DR.Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (Saved s in saved)
                {
                    try
                    {
                        // An insert that is missing or erased since Save is skipped and not
                        // counted.
                        var br = tr.GetObject(s.Ref, OpenMode.ForWrite) as DR.BlockReference;
                        if (br == null || br.IsErased) continue;
                        br.ResetBlock();
                        DR.DynamicBlockReferencePropertyCollection props = br.DynamicBlockReferencePropertyCollection;
                        // With string values applied first, any change they make to other
                        // properties is then overwritten by the saved numeric values in the second
                        // pass.
                        foreach (bool strPass in new[] { true, false })   // chuỗi trước: tên phương án
                        {
                            foreach (var kv in s.Props)
                            {
                                foreach (DR.DynamicBlockReferenceProperty p in props)
                                {
                                    if (p.PropertyName != kv.Key) continue;
                                    if (p.ReadOnly) continue;
                                    bool isStr = kv.Value is string;
                                    if (isStr != strPass) continue;
                                    // Đưa thông số về như cũ.
                                    try
                                    {
                                        // Unchanged values are not written. A value the new
                                        // definition rejects throws and is ignored, so the
                                        // remaining properties still apply.
                                        if (!object.Equals(p.Value, kv.Value)) p.Value = kv.Value;
                                    }
                                    catch { }
                                }
                            }
                        }
                        // An insert counts as restored even when some of its properties were
                        // rejected.
                        ok++;
                    }
                    catch (System.Exception ex) { RibbonUi.Log("CNTV: đặt lại bản chèn: " + ex.Message); }
                }
                // A single commit covers every insert. A failing insert is only logged inside the
                // loop, so it does not roll back the others.
                tr.Commit();
            }
            return ok;
        }
    }
}
