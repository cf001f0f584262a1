using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using DR = Autodesk.AutoCAD.DatabaseServices;

namespace TorvoLia
{
    /// <summary>
    /// Thư viện block: tệp .dwg hoặc .dlib mã hoá. Tệp .dlib được giải mã ra
    /// tệp tạm trong thư mục phiên, đọc xong thì xóa.
    /// </summary>
    public static class LibStore
    {
        /// <summary>
        /// The XData application name for the library mark. StampAll writes it and Mark reads it,
        /// so changing it hides every existing mark.
        /// </summary>
        public const string App = "DALMERIX_LIB";
        private const string LispTmp = "~dtk";    // tiền tố tệp .fas giải mã

        /// <summary>Nhãn của hãng trên bản vẽ.</summary>
        public static string MyStamp()
        {
            // Computed once and cached for the process. The license state at the first call stays
            // in every later stamp.
            if (stamp == null)
            {
                Lic.Info inf = Lic.Status(false);
                stamp = LibCrypt.Stamp(inf.K == Lic.Kind.Licensed, inf.Serial, LicCore.MachineRaw(), DateTime.Now);
            }
            return stamp;
        }

        /// <summary>Đóng dấu những block do ta tự nạp (sau khi repo hoàn tất).</summary>
        private static void StampPending()
        {
            List<DR.Database> batch;
            // The set is copied under the lock, so the document loop runs without holding it.
            lock (touched) { if (touched.Count == 0) return; batch = touched.ToList(); }
            // Đang chạy lệnh thì bỏ qua, lần idle sau làm lại.
            if (Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDACTIVE")) != 0)
                return;
            // Only databases of documents still open are stamped; any other entry is simply
            // dropped by the Clear below.
            foreach (Document doc in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
            {
                if (!batch.Contains(doc.Database)) continue;
                try
                {
                    // Writing XData from Idle needs a document lock, because no command holds one.
                    using (doc.LockDocument())
                    {
                        int n = StampAll(doc.Database);
                        if (n > 0) RibbonUi.Log("LibStore: dong dau " + n + " block thu vien");
                    }
                }
                catch (Exception ex) { RibbonUi.Log("LibStore.Stamp: " + ex.Message); }
            }
            // Cleared even when stamping a document failed, so a failing document is not retried
            // on every idle.
            lock (touched) touched.Clear();
        }

        /// <summary>
        /// Đóng dấu lại mọi block mang dấu "G" của thư viện (quét XData, không
        /// cần danh sách khóa).
        /// </summary>
        public static int StampAll(Database db)
        {
            int n = 0;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                DR.BlockTable bt = (DR.BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId id in bt)
                {
                    var btr = (DR.BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    if (btr.IsLayout || btr.IsAnonymous || btr.IsFromExternalReference || btr.IsDependent) continue;
                    // Blocks with any other mark, or none, are left untouched.
                    if (Mark(btr) != "G") continue;
                    btr.UpgradeOpen();
                    using (ResultBuffer xd = new ResultBuffer(new TypedValue(1001, App), new TypedValue(1000, MyStamp()))) btr.XData = xd;
                    n++;
                }
                tr.Commit();
            }
            return n;
        }

        /// <summary>Dấu thư viện của block (chuỗi trong XData), null nếu không có.</summary>
        public static string Mark(DR.BlockTableRecord btr)
        {
            using (ResultBuffer xd = btr.GetXDataForApplication(App))
            {
                if (xd == null) return null;
                // Only the first string value counts as the mark.
                foreach (TypedValue tv in xd.AsArray())
                    if (tv.TypeCode == 1000) return tv.Value as string;   // DXF 1000 = chuỗi
            }
            return null;
        }

        /// <summary>
        /// At is the creation time used for the 60-second cutoff. Closed means the caller is done,
        /// so the next clean may delete the file.
        /// </summary>
        private sealed class Tmp { public string Path; public DateTime At; public bool Closed; }
        private static readonly List<Tmp> temps = new List<Tmp>();
        private static readonly HashSet<DR.Database> touched = new HashSet<DR.Database>();   // bản vẽ vừa repo → đóng dấu
        private static readonly HashSet<string> lispTmpCleaned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // thư mục đã dọn tệp ~dtk*.fas mồ côi trong đợt chạy này
        private static string session;
        private static string stamp;                       // nhãn đóng lên block tự dựng
        private static bool hooked;
        private static DateTime lastIdle = DateTime.MinValue;
        private static DateTime lastDeny = DateTime.MinValue;

        // ------------------------------------------------------ thư viện

        public static string Dir() { return FurnLib.Dir(); }

        /// <summary>Tên block thư viện hiện có, đã loại trùng.</summary>
        public static List<string> Keys()
        {
            // Keys are file names without extension, so "A.dwg" and "A.dlib" give one key "A". The
            // list is empty when no folder is configured.
            var list = new List<string>();
            string dir = Dir();
            if (dir == null) return list;
            foreach (string p in Directory.GetFiles(dir))
            {
                string ext = Path.GetExtension(p);
                if (ext.Equals(".dwg", StringComparison.OrdinalIgnoreCase) ||
                    ext.Equals(".dlib", StringComparison.OrdinalIgnoreCase))
                    list.Add(Path.GetFileNameWithoutExtension(p));
            }
            return list.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static string Source(string key)
        {
            string dir = Dir();
            if (dir == null || string.IsNullOrEmpty(key)) return null;
            // .dwg is tried before .dlib, so a plain drawing wins over an encrypted one with the
            // same name.
            foreach (string ext in new[] { ".dwg", ".dlib" })
            {
                string p = Path.Combine(dir, key + ext);
                if (File.Exists(p)) return p;
            }
            return null;
        }
        public static bool Exists(string key) { return Source(key) != null; }

        /// <summary>
        /// Trả đường dẫn dùng được: file gốc nếu không phải .dlib, hoặc một
        /// file tạm .dwg vừa giải mã ra.
        /// </summary>
        public static string Open(string keyOrPath)
        {
            if (string.IsNullOrEmpty(keyOrPath)) return null;
            // A string holding a slash, backslash or drive colon is taken as a path; anything else
            // is a key looked up in the library folder.
            string path = keyOrPath.IndexOfAny(new[] { '\\', '/', ':' }) >= 0
                          ? keyOrPath : Source(keyOrPath);
            if (path == null || !File.Exists(path)) return null;

            // A non-encrypted file is returned as is and never registered in temps, so a later
            // Close on it deletes nothing.
            if (!path.EndsWith(".dlib", StringComparison.OrdinalIgnoreCase)) { Touch(); return path; }

            // The license is checked only for encrypted files.
            if (!Lic.Status(false).Ok)   // hết hạn dùng thử — không mở được thư viện
            {
                Denied();
                return null;
            }
            byte[] plain;
            try { plain = LibCrypt.Decrypt(File.ReadAllBytes(path)); }
            catch (Exception ex)
            {
                RibbonUi.Log("LibStore.Open " + path + ": " + ex.Message);
                Lic.Write("\nDalmerix: không mở được thư viện " + Path.GetFileNameWithoutExtension(path) + " (" + ex.Message + ") — cài lại Dalmerix.\n");
                return null;
            }
            string td = SessionDir();
            // 16 hex characters of a GUID give a unique name inside the session folder.
            string tmp = Path.Combine(td, Guid.NewGuid().ToString("N").Substring(0, 16) + ".dwg");
            File.WriteAllBytes(tmp, plain);
            lock (temps) temps.Add(new Tmp { Path = tmp, At = DateTime.Now });   // khóa: OpenLisp/Close đụng chung danh sách từ nhánh khác
            Touch();
            return tmp;
        }

        // Dọn một lần mỗi thư mục các tệp ~dtk*.fas cũ (quá 10 phút) còn sót lại.
        private static void CleanLispTmp(string dir)
        {
            // Add returns false for a folder already handled, so each folder is scanned at most
            // once per process.
            lock (lispTmpCleaned) { if (!lispTmpCleaned.Add(dir)) return; }
            try
            {
                foreach (string p in Directory.GetFiles(dir, LispTmp + "*.fas"))
                    if ((DateTime.Now - File.GetLastWriteTime(p)).TotalMinutes > 10) TryDelete(p);
            }
            catch { }
        }

        /// <summary>
        /// Giải mã một tệp .dfas thành .fas tạm để AutoCAD nạp. Ghi cạnh tệp
        /// .dfas; không ghi được thì ghi vào thư mục phiên.
        /// </summary>
        public static string OpenLisp(string path, out string err)
        {
            err = null;
            if (string.IsNullOrEmpty(path) || !path.EndsWith(".dfas", StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) { err = "không có tệp " + path; return null; }
            // A failed license check returns null but leaves err null, unlike the other failures.
            if (!Lic.Status(false).Ok) return null;
            byte[] plain;
            try { plain = LibCrypt.Decrypt(File.ReadAllBytes(path)); }
            catch (Exception ex)
            {
                RibbonUi.Log("LibStore.OpenLisp " + path + ": " + ex.Message);
                err = "không giải mã được " + Path.GetFileName(path) + " (" + ex.Message + ") — cài lại Dalmerix";
                return null;
            }
            string name = LispTmp + Guid.NewGuid().ToString("N").Substring(0, 16) + ".fas";
            string outPath = null;

            try
            {
                // The copy is written next to the source file first; any failure there falls back
                // to the session folder.
                string baseDir = Path.GetDirectoryName(Path.GetFullPath(path));
                CleanLispTmp(baseDir);
                outPath = Path.Combine(baseDir, name);
                File.WriteAllBytes(outPath, plain);
            }
            catch (Exception ex)
            {
                RibbonUi.Log("LibStore.OpenLisp: khong ghi duoc canh " + path + " (" + ex.Message + ") - dung thu muc tam, SECURELOAD > 0 se chan");
                try
                {
                    outPath = Path.Combine(SessionDir(), name);
                    File.WriteAllBytes(outPath, plain);
                }
                catch (Exception ex2) { err = "không ghi được tệp tạm (" + ex2.Message + ")"; return null; }
            }
            // The entry is deleted on idle after Close, or after 60 seconds even if Close never
            // comes.
            lock (temps) temps.Add(new Tmp { Path = outPath, At = DateTime.Now });   // khóa, xem Open
            Hook();   // dọn khi idle
            return outPath;
        }

        /// <summary>Báo đã dùng xong tệp tạm; xóa ngay nếu được.</summary>
        public static void Close(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            string full;
            // The path is normalized so it compares equal to the full path stored by Open or
            // OpenLisp.
            try { full = Path.GetFullPath(path); }
            catch { return; }
            lock (temps)
                foreach (Tmp t in temps.Where(x => string.Equals(x.Path, full, StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    t.Closed = true;
                    // If deletion fails, the entry stays with Closed set and idle cleanup retries
                    // it.
                    if (TryDelete(t.Path)) temps.Remove(t);
                }
        }

        /// <summary>Đọc block thư viện vào một Database.</summary>
        public static bool Read(DR.Database db, string key)
        {
            string p = Open(key);
            if (p == null) return false;
            try
            {
                // CloseInput(true) reads the whole file into memory and releases it, which must
                // happen before Close deletes the temporary copy.
                db.ReadDwgFile(p, FileOpenMode.OpenForReadAndAllShare, true, "");
                db.CloseInput(true);
                return true;
            }
            finally { Close(p); }
        }

        private static void Denied()
        {
            // At most one refusal message every 10 seconds.
            if ((DateTime.Now - lastDeny).TotalSeconds < 10) return;   // tránh báo dồn dập
            lastDeny = DateTime.Now;
            Lic.Write("\nDalmerix: thư viện block chỉ mở được khi Dalmerix đã kích hoạt bản quyền (hoặc còn hạn dùng thử).\n");
            Lic.Deny("");
        }

        private static void Touch()
        {
            // Records the active drawing so that it is stamped on a later idle. Failures here are
            // ignored and only skip the stamping.
            try { Document d = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; if (d != null) lock (touched) touched.Add(d.Database); } catch { }
            Hook();
        }

        /// <summary>
        /// Thư mục riêng của phiên AutoCAD này (%TEMP%\dtl + GUID), đặt ẩn.
        /// </summary>
        private static string SessionDir()
        {
            // If the folder was removed while the session runs, a new one with a new name is
            // created.
            if (session != null && Directory.Exists(session)) return session;
            session = Path.Combine(Path.GetTempPath(), "dtl" + Guid.NewGuid().ToString("N").Substring(0, 10));
            var di = Directory.CreateDirectory(session);
            try { di.Attributes |= FileAttributes.Hidden; } catch { }
            return session;
        }

        private static bool TryDelete(string p)
        {
            // A file that is already missing counts as deleted.
            try { if (File.Exists(p)) File.Delete(p); return true; }
            catch { return false; }   // bị giữ thì lần dọn sau xóa lại
        }

        private static void CleanTemps(bool force)
        {
            lock (temps)
                foreach (Tmp t in temps.ToList())
                    if (force || t.Closed || (DateTime.Now - t.At).TotalSeconds > 60)
                        if (TryDelete(t.Path)) temps.Remove(t);
        }

        /// <summary>
        /// Dọn các thư mục phiên cũ (quá 12 giờ) còn sót trong %TEMP%.
        /// </summary>
        public static void Init()
        {
            try
            {
                foreach (string d in Directory.GetDirectories(Path.GetTempPath(), "dtl*"))
                    try
                    {
                        // Folders changed within the last 12 hours are kept, since another running
                        // session may still be using them.
                        if ((DateTime.Now - Directory.GetLastWriteTime(d)).TotalHours < 12) continue;
                        foreach (string p in Directory.GetFiles(d)) TryDelete(p);
                        // The folder itself is removed only once every file in it is gone.
                        if (Directory.GetFiles(d).Length == 0) Directory.Delete(d);
                    }
                    catch { }
            }
            catch (Exception ex) { RibbonUi.Log("LibStore.Init: " + ex.Message); }
            try { KtGuard.Hook(); } catch (Exception ex) { RibbonUi.Log("KtGuard.Hook: " + ex.Message); }
        }

        public static void Shutdown()
        {
            try
            {
                CleanTemps(true);
                if (session != null && Directory.Exists(session) && Directory.GetFiles(session).Length == 0)
                    Directory.Delete(session);
            }
            catch { }
        }

        private static void Hook()
        {
            if (hooked) return;
            hooked = true;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
        }

        private static void OnIdle(object s, EventArgs e)
        {
            // Runs at most once every 1.5 seconds.
            if ((DateTime.Now - lastIdle).TotalSeconds < 1.5) return;   // Idle bắn rất dày
            lastIdle = DateTime.Now;
            try
            {
                CleanTemps(false);
                StampPending();
                bool done;
                // Locks are taken as temps then touched. The handler unhooks only when no
                // temporary file and no pending stamp remain.
                lock (temps) lock (touched) done = temps.Count == 0 && touched.Count == 0;
                if (done)
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
                    hooked = false;                                         // mở thư viện lại thì hook lại, tránh Idle quét mãi
                }
            }
            catch (Exception ex) { RibbonUi.Log("LibStore.Idle: " + ex.Message); }
        }
    }
}
