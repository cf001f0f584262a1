/*
 * Clones library block definitions from a file into a drawing and later removes the ones that are
 * no longer used. ImportMany clones only the names the target lacks, then CopyDrawOrder gives each
 * cloned definition the entity order its source had. Every block table record that appeared during
 * the import is recorded in the drawing's set in imported. Clean purges and erases recorded
 * definitions that have no references, then drops that set and every specCache entry keyed under
 * the drawing's DbKey prefix; Forget drops the same bookkeeping without erasing anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using ACApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TorvoLia
{
    public static partial class Furnish
    {
        public const string Layer = "KT-NOITHAT";
        public const string App = "VNM_NT";

        private const double DoorClear = 600;
        private const double RG = 50;

        /// <summary>
        /// Set to true only while the clone and the draw-order copy run, and reset in a finally
        /// block even if either of them throws.
        /// </summary>
        public static bool Importing;

        /// <summary>
        /// Creates and stores the drawing's set on first use, so callers always get a set that is
        /// already held in imported and can add to it directly.
        /// </summary>
        static System.Collections.Generic.HashSet<ObjectId> Imp(Database db)
        {
            System.Collections.Generic.HashSet<ObjectId> s;
            if (!imported.TryGetValue(db, out s)) imported[db] = s = new System.Collections.Generic.HashSet<ObjectId>();
            return s;
        }

        /// <summary>
        /// The prefix is the native pointer in uppercase hex between "D" and "|". For example,
        /// pointer 0x1A2B gives "D1A2B|". The bar keeps the keys of a drawing at 0x1A from matching
        /// the prefix of a drawing at 0x1A2B.
        /// </summary>
        public static string DbKey(Database db) =>
            "D" + ((IntPtr)((DisposableWrapper)db).UnmanagedObject).ToInt64().ToString("X", CultureInfo.InvariantCulture) + "|";

        /// <summary>
        /// A missing key is a no-op. Otherwise the spec is removed, its Geo entities are disposed
        /// with errors ignored, and Geo is set to null so the evicted spec no longer points at
        /// disposed entities.
        /// </summary>
        static void Evict(string key)
        {
            Spec s;
            if (!specCache.TryGetValue(key, out s)) return;
            specCache.Remove(key);
            if (s.Geo != null) { foreach (Entity e in s.Geo) { try { e.Dispose(); } catch { } } s.Geo = null; }
        }

        /// <summary>Bỏ danh sách block đã nhập và các spec trong cache của một bản vẽ.</summary>
        public static void Forget(Database db)
        {
            if (db == null) return;
            imported.Remove(db);
            string pfx = DbKey(db);
            // The matching keys are copied to a list first, because Evict removes from specCache
            // and the dictionary cannot be changed while it is being enumerated.
            foreach (string key in specCache.Keys.Where(k => k.StartsWith(pfx)).ToList()) Evict(key);
        }

        // ─── Import block thư viện ───
        internal static bool Dbg(string flag)
        {
            // The flag is matched as a case-insensitive substring of the variable, so a value of
            // "Trace,x" enables "trace". If the variable is unset, the result is false.
            string v = Environment.GetEnvironmentVariable("VNM_FURN_DEBUG");
            return v != null && v.IndexOf(flag, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static void Tr(string s)
        {
            // Appends one line, prefixed with the time of day in milliseconds, to a file in the
            // temp folder, but only when the "trace" debug flag is on.
            if (!Dbg("trace")) return;
            try
            {
                File.AppendAllText(
                    Path.Combine(Path.GetTempPath(), "VNM_furn_trace.txt"),
                    DateTime.Now.ToString("HH:mm:ss.fff") + " " + s + Environment.NewLine);
            }
            catch { /* trace hỏng file KHÔNG được hỏng lệnh */ }
        }

        internal static void PreClone()
        {
            // Collecting again after WaitForPendingFinalizers also reclaims objects that were only
            // released by finalizers.
            GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect(); Tr("gc xong");
        }

        internal static void ImportMany(Database db, string file, IEnumerable<string> blocks)
        {
            List<string> need;
            using (Transaction t = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForRead);
                // Duplicate names are merged, and names the drawing already defines are dropped,
                // so an existing definition is never replaced.
                need = blocks.Distinct().Where(b => !bt.Has(b)).ToList();
                t.Commit();
            }
            if (need.Count == 0) return;
            if (!LibStore.Exists(file)) return;
            // Snapshot of the block table before cloning. Any id that appears afterwards counts as
            // imported, including nested or anonymous blocks that came with the requested ones.
            var before = BlockIds(db);
            // A side database with no default objects and no document, used only to read the
            // library file.
            using (Database src = new Database(false, true))
            {
                if (!LibStore.Read(src, file)) return;
                ObjectIdCollection ids = new ObjectIdCollection();
                using (Transaction t = src.TransactionManager.StartTransaction())
                {
                    BlockTable bs = (BlockTable)t.GetObject(src.BlockTableId, OpenMode.ForRead);
                    // Names that the library does not define are skipped without an error.
                    foreach (string n in need) if (bs.Has(n)) ids.Add(bs[n]);
                    t.Commit();
                }
                if (ids.Count == 0) return;
                PreClone();
                Tr("ImportMany " + file + " [" + string.Join("|", need) + "] ids=" + ids.Count + " -> clone");
                Importing = true;
                try
                {
                    using (IdMapping map = new IdMapping())
                    {
                        // Ignore leaves any same-named record already in the target untouched.
                        src.WblockCloneObjects(ids, db.BlockTableId, map,
                                               DuplicateRecordCloning.Ignore, false);
                        CopyDrawOrder(src, db, map);   // giữ vị trí gốc wipeout trong block
                    }
                }
                finally { Importing = false; }
            }
            Tr("ImportMany " + file + " xong");
            foreach (ObjectId id in BlockIds(db)) if (!before.Contains(id)) Imp(db).Add(id);
        }

        static HashSet<ObjectId> BlockIds(Database db)
        {
            HashSet<ObjectId> set = new HashSet<ObjectId>();
            using (Transaction t = db.TransactionManager.StartTransaction())
            {
                foreach (ObjectId id in (BlockTable)t.GetObject(db.BlockTableId, OpenMode.ForRead)) set.Add(id);
                t.Commit();
            }
            return set;
        }

        /// <summary>Dọn block thư viện đã nhập mà không còn được dùng trong bản vẽ.</summary>
        public static int Clean(Database db)
        {
            int total = 0;
            HashSet<ObjectId> own = Imp(db);
            // Up to four passes are made, because erasing an outer definition can leave its nested
            // definitions unreferenced for the next pass. The loop stops early when a pass erases
            // nothing.
            for (int pass = 0; pass < 4; pass++)
            {
                ObjectIdCollection ids = new ObjectIdCollection();
                foreach (ObjectId id in own.Where(id => id.IsValid && !id.IsErased)) ids.Add(id);
                if (ids.Count == 0) break;
                // Purge narrows ids in place to the records it considers unreferenced, so only
                // those are examined below.
                db.Purge(ids);
                int killed = 0;
                using (Transaction t = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in ids)
                    {
                        BlockTableRecord btr;
                        try { btr = t.GetObject(id, OpenMode.ForRead) as BlockTableRecord; }
                        catch { continue; }          // đã bị purge/xoá
                        // Layouts and definitions that still have block references are kept.
                        if (btr == null || btr.IsLayout || btr.GetBlockReferenceIds(true, true).Count > 0) continue;
                        // A dynamic block is kept while any of its valid anonymous representations
                        // still has references. An anonymous block that cannot be opened counts as
                        // unused.
                        if (btr.IsDynamicBlock && btr.GetAnonymousBlockIds().Cast<ObjectId>().Any(a =>
                        {
                            if (!a.IsValid || a.IsErased) return false;
                            try { return !((BlockTableRecord)t.GetObject(a, OpenMode.ForRead)).GetBlockReferenceIds(true, true).Count.Equals(0); }
                            catch { return false; }
                        })) continue;                // ẩn danh còn được dùng
                        try { btr.UpgradeOpen(); btr.Erase(); killed++; } catch { }
                    }
                    t.Commit();
                }
                total += killed;
                // A pass that erased nothing means further passes cannot free more, so the loop
                // ends here.
                if (killed == 0) break;              // hết block lẻ mà xoá được
            }
            // Xoá danh sách block đã nhập và spec cache của bản vẽ này.
            imported.Remove(db);
            // Same key prefix as Forget, so both methods evict exactly the same specCache entries
            // for this drawing.
            string pfx = DbKey(db);
            foreach (string key in specCache.Where(kv => kv.Key.StartsWith(pfx))
                                            .Select(kv => kv.Key).ToList()) Evict(key);
            return total;
        }

        internal static void WipeFrameOff(Database dst)
        {
            try
            {
                Autodesk.AutoCAD.ApplicationServices.Document d = ACApp.DocumentManager.MdiActiveDocument;
                // WIPEOUTFRAME is changed only when the target is the active document's database.
                // The change is reported only when the variable was not already 0.
                if (d == null || dst != d.Database) return;   // chỉ can thiệp vẽ bản thân
                if (Convert.ToInt32(ACApp.GetSystemVariable("WIPEOUTFRAME")) == 0) return;
                ACApp.SetSystemVariable("WIPEOUTFRAME", 0);
                d.Editor.WriteMessage("\nDalmerix: tắt khung vùng che (WIPEOUTFRAME = 0) để nét che nền của block thư viện không hiện / không in.\n");
            }
            catch (System.Exception ex)
            {
                RibbonUi.Log("WipeFrameOff: " + ex.Message);
            }
        }

        /// <summary>Đặt lại thứ tự vẽ entity trong block clone giống block nguồn;
        /// WblockCloneObjects không giữ thứ tự này.</summary>
        internal static void CopyDrawOrder(Database src, Database dst, IdMapping map)
        {
            // Runs on every import, before any draw-order work. If it fails, the error is only
            // logged.
            WipeFrameOff(dst);
            try
            {
                using (Transaction ts = src.TransactionManager.StartTransaction())
                using (Transaction td = dst.TransactionManager.StartTransaction())
                {
                    foreach (IdPair wp in map)
                    {
                        // Only primary cloned pairs with a target id are tried. Pairs that are not
                        // block table records, or that have no sort-entities table, are skipped.
                        if (!wp.IsCloned || !wp.IsPrimary || wp.Value.IsNull) continue;
                        try
                        {
                            BlockTableRecord bs = ts.GetObject(wp.Key, OpenMode.ForRead) as BlockTableRecord;
                            if (bs == null || bs.ExtensionDictionary.IsNull) continue;
                            DBDictionary ex = (DBDictionary)ts.GetObject(bs.ExtensionDictionary, OpenMode.ForRead);
                            if (!ex.Contains("ACAD_SORTENTS")) continue;
                            DrawOrderTable dt = (DrawOrderTable)ts.GetObject(
                                ex.GetAt("ACAD_SORTENTS"), OpenMode.ForRead);
                            ObjectIdCollection full = new ObjectIdCollection();
                            // The source draw order is read and translated through the map.
                            // Entities that were not cloned are dropped from the list.
                            foreach (ObjectId id in dt.GetFullDrawOrder(0))
                                if (map.Contains(id))
                                {
                                    IdPair cp = map[id];
                                    if (cp.IsCloned && !cp.Value.IsNull) full.Add(cp.Value);
                                }
                            // With fewer than two cloned entities there is no relative order to
                            // apply.
                            if (full.Count < 2) continue;
                            BlockTableRecord bd = (BlockTableRecord)td.GetObject(wp.Value, OpenMode.ForWrite);
                            DrawOrderTable dd = (DrawOrderTable)td.GetObject(bd.DrawOrderTableId, OpenMode.ForWrite);
                            // Applies the translated sequence as the relative order of those
                            // entities in the cloned definition.
                            dd.SetRelativeDrawOrder(full);
                        }
                        catch (System.Exception ex) { RibbonUi.Log("CopyDrawOrder: " + ex.Message); }
                    }
                    // An error on one block is logged and the loop moves on to the next, so the
                    // transactions still commit the blocks that succeeded.
                    td.Commit(); ts.Commit();
                }
            }
            catch (System.Exception ex) { RibbonUi.Log("CopyDrawOrder: " + ex.Message); }
        }
    }
}
