/*
 * Stores and checks link records kept as Xrecords under the VNM_MBTD named dictionary of an
 * AutoCAD drawing, and handles the .mbtd files and drawing backups that go with them. Put writes a
 * MbtdLinkRec as a flat list of group codes, All reads every record back through Parse, and Remove
 * deletes one by key. Collect builds the handle-to-signature map and the view list that a record
 * stores. Diff later recomputes Sig for each stored handle to count edited and erased entities,
 * and Erase deletes those entities along with the views listed in the VNM_VIEWS dictionary. The
 * file helpers read an .mbtd header, pick a save folder and file name, and save a copy of the
 * drawing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using ACApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TorvoLia
{
    // Liên kết bản vẽ kết quả: lưu trong named dict "VNM_MBTD" (lưu cùng file DWG),
    // nét lưu dạng handle + chữ ký để biết cái nào bị sửa/xoá, kèm ranh lô đất.
    internal static class MbtdLink
    {
        /// <summary>
        /// Key of the named-object dictionary entry that holds one Xrecord per link record; Put,
        /// All and Remove all look it up.
        /// </summary>
        internal const string Dict = "VNM_MBTD";
        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        /// <summary>
        /// Maximum characters per string value written by Put; longer handle or view lists are
        /// spread over several 300 or 301 entries.
        /// </summary>
        private const int Chunk = 1800;
        /// <summary>
        /// Cuts s into consecutive pieces of at most Chunk characters, so 4000 characters give
        /// 1800, 1800 and 400. Parse joins the pieces back with no separator, so a cut may fall
        /// inside a token without harm.
        /// </summary>
        private static IEnumerable<string> Chunks(string s)
        {
            for (int off = 0; off < s.Length; off += Chunk)
                yield return s.Substring(off, Math.Min(Chunk, s.Length - off));
            if (s.Length == 0) yield return "";      // chuỗi rỗng vẫn phải giữ.
        }

        /// <summary>
        /// Reads every link record in one read-only transaction. Entries that are not Xrecords or
        /// have no data are skipped, and each record's Key is set from its dictionary key. Results
        /// are sorted by the number after the first key character, so L2 comes before L10, which
        /// plain string order would not give.
        /// </summary>
        internal static List<MbtdLinkRec> All(Database db)
        {
            var list = new List<MbtdLinkRec>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (nod.Contains(Dict))
                {
                    var root = (DBDictionary)tr.GetObject(nod.GetAt(Dict), OpenMode.ForRead);
                    foreach (DBDictionaryEntry e in root)
                    {
                        var xr = tr.GetObject(e.Value, OpenMode.ForRead) as Xrecord;
                        if (xr == null) continue;
                        using (var buf = xr.Data)
                        {
                            if (buf == null) continue;
                            var rec = Parse(buf.AsArray());
                            rec.Key = e.Key;
                            list.Add(rec);
                        }
                    }
                }
                tr.Commit();
            }
            return list.OrderBy(r => KeyNum(r.Key)).ToList();
        }
        /// <summary>
        /// Number after the first character of a key: "L12" gives 12, while null, one-character or
        /// non-numeric keys give 0 and sort first.
        /// </summary>
        private static int KeyNum(string k)
        {
            int n; return k != null && k.Length > 1 && int.TryParse(k.Substring(1), out n) ? n : 0;
        }

        /// <summary>
        /// Rebuilds a record from group codes in any order. A repeated scalar code keeps its last
        /// value, while 300 and 301 pieces are concatenated in order before splitting.
        /// </summary>
        private static MbtdLinkRec Parse(TypedValue[] a)
        {
            var r = new MbtdLinkRec();
            var ents = new StringBuilder();
            var views = new StringBuilder();
            foreach (var tv in a)
            {
                switch (tv.TypeCode)
                {
                    case 1: r.Path = Convert.ToString(tv.Value, CI); break;
                    case 2: r.Id = Convert.ToString(tv.Value, CI); break;
                    case 3: r.Drawn = Convert.ToString(tv.Value, CI); break;
                    case 4: r.Lot = Convert.ToString(tv.Value, CI); break;
                    case 90: r.Rev = Convert.ToInt64(tv.Value, CI); break;
                    case 10:
                        var p0 = (Point3d)tv.Value; r.Ox = p0.X; r.Oy = p0.Y; break;
                    case 11:
                        var p1 = (Point3d)tv.Value; r.Ux = p1.X; r.Uy = p1.Y; break;
                    case 300: ents.Append(Convert.ToString(tv.Value, CI)); break;
                    case 301: views.Append(Convert.ToString(tv.Value, CI)); break;
                }
            }
            // Tokens have the form handle:signature. A token without a colon, or one starting with
            // a colon, is dropped, and a repeated handle keeps its last signature.
            foreach (var t in ents.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = t.IndexOf(':');
                if (i > 0) r.Ents[t.Substring(0, i)] = t.Substring(i + 1);
            }
            r.Views = views.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            return r;
        }

        /// <summary>
        /// Writes r as one Xrecord, creating the VNM_MBTD dictionary on first use and replacing the
        /// whole data of an existing record with the same key. On return r.Key holds the key used,
        /// so calling Put again with the same object updates that record.
        /// </summary>
        internal static void Put(Database db, MbtdLinkRec r)
        {
            // Rev is stored under code 90, a 32-bit integer, so values above int.MaxValue are
            // clamped and read back smaller. The Z of both points is written as 0 and dropped
            // again by Parse.
            var rb = new List<TypedValue>
            {
                new TypedValue(1, r.Path ?? ""),
                new TypedValue(2, r.Id ?? ""),
                new TypedValue(90, (int)Math.Min(int.MaxValue, r.Rev)),
                new TypedValue(3, r.Drawn ?? ""),
                new TypedValue(4, r.Lot ?? ""),
                new TypedValue(10, new Point3d(r.Ox, r.Oy, 0)),
                new TypedValue(11, new Point3d(r.Ux, r.Uy, 0)),
            };
            // Ents becomes space-joined "handle:signature" tokens. Handles and hex signatures as
            // Collect makes them contain neither spaces nor colons, so Parse can split them back.
            foreach (var c in Chunks(string.Join(" ", r.Ents.Select(kv => kv.Key + ":" + kv.Value).ToArray())))
                rb.Add(new TypedValue(300, c));
            foreach (var c in Chunks(string.Join(" ", r.Views.ToArray())))
                rb.Add(new TypedValue(301, c));
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite);
                DBDictionary root;
                if (nod.Contains(Dict)) root = (DBDictionary)tr.GetObject(nod.GetAt(Dict), OpenMode.ForWrite);
                else { root = new DBDictionary(); nod.SetAt(Dict, root); tr.AddNewlyCreatedDBObject(root, true); }
                // A new key is one past the largest numbered key present, starting at L1. With L1
                // and L3 stored the next key is L4, so gaps are never refilled.
                if (string.IsNullOrEmpty(r.Key))
                {
                    int n = 1;
                    foreach (DBDictionaryEntry e in root) n = Math.Max(n, KeyNum(e.Key) + 1);
                    r.Key = "L" + n.ToString(CI);
                }
                Xrecord xr;
                if (root.Contains(r.Key)) xr = (Xrecord)tr.GetObject(root.GetAt(r.Key), OpenMode.ForWrite);
                else { xr = new Xrecord(); root.SetAt(r.Key, xr); tr.AddNewlyCreatedDBObject(xr, true); }
                using (var buf = new ResultBuffer(rb.ToArray())) xr.Data = buf;
                tr.Commit();
            }
        }

        /// <summary>
        /// Deletes one record by key: the entry is removed from the dictionary, then its Xrecord is
        /// erased. A missing dictionary or key leaves the drawing unchanged.
        /// </summary>
        internal static void Remove(Database db, string key)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (nod.Contains(Dict))
                {
                    var root = (DBDictionary)tr.GetObject(nod.GetAt(Dict), OpenMode.ForWrite);
                    if (root.Contains(key))
                    {
                        var id = root.GetAt(key);
                        root.Remove(key);
                        tr.GetObject(id, OpenMode.ForWrite).Erase();
                    }
                }
                tr.Commit();
            }
        }

        // Chữ ký nét: loại + lớp + màu + loại đường + khung bao + độ dài + số đo + chữ.
        internal static string Sig(Entity e)
        {
            // Builds a text fingerprint of the entity and returns its 32-bit FNV-1a hash as eight
            // hex digits, so a hash of 255 gives "000000ff". Any change to this format or to R
            // makes every stored signature differ, and Diff would then report all tracked entities
            // as edited.
            var sb = new StringBuilder();
            sb.Append(e.GetType().Name).Append('|').Append(e.Layer).Append('|').Append(e.ColorIndex.ToString(CI)).Append('|').Append(e.Linetype).Append('|');
            // Extents and lengths go through R, so differences of under about half a drawing unit
            // leave the signature unchanged. If the extents cannot be computed, a dash is written
            // instead.
            try { var b = e.GeometricExtents; sb.Append(R(b.MinPoint.X)).Append(',').Append(R(b.MinPoint.Y)).Append(',').Append(R(b.MaxPoint.X)).Append(',').Append(R(b.MaxPoint.Y)); }
            catch { sb.Append('-'); }
            var cv = e as Curve;
            // Each type-specific part sits in its own try block, so a failing property just leaves
            // that part out rather than failing the whole signature.
            if (cv != null) { try { sb.Append("|L").Append(R(cv.GetDistanceAtParameter(cv.EndParam) - cv.GetDistanceAtParameter(cv.StartParam))); } catch { } }
            var region = e as Region;
            // The area is divided by 100 before rounding, so this part only changes when the area
            // moves by roughly 50 square units or more.
            if (region != null) { try { sb.Append("|A").Append(R(region.Area / 100)); } catch { } }
            var mt = e as MText;
            if (mt != null) sb.Append("|T").Append(mt.Contents);
            var dt = e as DBText;
            if (dt != null) sb.Append("|T").Append(dt.TextString);
            var dim = e as Dimension;
            if (dim != null) { try { sb.Append("|D").Append(R(dim.Measurement)).Append(dim.DimensionText); } catch { } }
            var h = e as Hatch;
            if (h != null) { try { sb.Append("|H").Append(h.PatternName).Append(h.NumberOfLoops.ToString(CI)); } catch { } }
            var br = e as BlockReference;
            if (br != null)
            {
                // Rotation and scale keep four decimals because R would round them to whole
                // numbers and hide most changes to them.
                sb.Append("|B").Append(R(br.Position.X)).Append(',').Append(R(br.Position.Y)).Append(',').Append(Math.Round(br.Rotation, 4).ToString(CI))
                  .Append(',').Append(Math.Round(br.ScaleFactors.X, 4).ToString(CI)).Append(',').Append(Math.Round(br.ScaleFactors.Y, 4).ToString(CI));
                if (br.IsDynamicBlock)      // block "động" có thể đổi kích thước mà vị trí không đổi — soi cả property.
                    try { foreach (DynamicBlockReferenceProperty p in br.DynamicBlockReferencePropertyCollection) sb.Append(';').Append(p.PropertyName).Append('=').Append(Convert.ToString(p.Value, CI)); } catch { }
            }
            return Fnv(sb.ToString()).ToString("x8", CI);
        }
        /// <summary>
        /// Rounds to a whole number. Math.Round defaults to half-to-even, so 2.5 gives "2" and 3.5
        /// gives "4".
        /// </summary>
        private static string R(double v) { return Math.Round(v, 0).ToString("0", CI); }
        /// <summary>
        /// Runs FNV-1a over UTF-16 chars rather than bytes; the multiplication wraps in the default
        /// unchecked context.
        /// </summary>
        private static uint Fnv(string s) { uint h = 2166136261; foreach (char c in s) { h ^= c; h *= 16777619; } return h; }

        /// <summary>
        /// Parses a hex handle string; unreadable text gives -1, which IdOf treats as no object.
        /// </summary>
        private static long Hx(string h) { long v; return long.TryParse(h, NumberStyles.HexNumber, CI, out v) ? v : -1; }
        /// <summary>
        /// Maps a stored hex handle to an ObjectId in this database, or returns ObjectId.Null when
        /// the handle is not positive or is not found.
        /// </summary>
        private static ObjectId IdOf(Database db, string h)
        {
            long v; ObjectId id;
            if ((v = Hx(h)) > 0 && db.TryGetObjectId(new Handle(v), out id)) return id;
            return ObjectId.Null;
        }

        // Quét nét trong model space có handle từ seed trở lên, bỏ qua nét thuộc các view VNM_VIEWS;
        // view nào có mọi handle từ seed trở lên thì ghi tên vào views.
        internal static void Collect(Database db, long seed, Dictionary<string, string> ents, List<string> views)
        {
            // ents and views are filled in place and never cleared, so the caller decides whether
            // they start empty. Handles of every view are skipped, including views older than
            // seed. Keys in ents use Handle.ToString, the hex form that IdOf reads back.
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var skip = new HashSet<long>();
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (nod.Contains("VNM_VIEWS"))
                {
                    var dd = (DBDictionary)tr.GetObject(nod.GetAt("VNM_VIEWS"), OpenMode.ForRead);
                    foreach (DBDictionaryEntry e in dd)
                    {
                        var hs = ViewHandles(tr, e.Value).Select(Hx).Where(v => v > 0).ToList();
                        foreach (var v in hs) skip.Add(v);
                        // With seed 0x58, a view holding handles 5A and 60 is listed because its
                        // smallest handle is at or above seed. A view with no readable handles is
                        // never listed.
                        if (hs.Count > 0 && hs.Min() >= seed) views.Add(e.Key);
                    }
                }
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    // Erased entities still enumerated in model space are skipped, so only live
                    // ones get a signature.
                    if (id.Handle.Value < seed || id.IsErased) continue;
                    if (skip.Contains(id.Handle.Value)) continue;
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;
                    ents[id.Handle.ToString()] = Sig(ent);
                }
                tr.Commit();
            }
        }
        /// <summary>
        /// Returns the space-separated handle strings stored in a view's 302 pieces. The pieces are
        /// first joined with no separator, so split tokens rejoin. A non-Xrecord or empty data
        /// gives an empty list.
        /// </summary>
        private static List<string> ViewHandles(Transaction tr, ObjectId xid)
        {
            var xr = tr.GetObject(xid, OpenMode.ForRead) as Xrecord;
            var sb = new StringBuilder();
            if (xr != null) using (var buf = xr.Data)
                    if (buf != null) foreach (var tv in buf) if (tv.TypeCode == 302) sb.Append(Convert.ToString(tv.Value, CI));
            return sb.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        // So chữ ký: đếm số nét đã sửa, số nét đã xoá, kèm mô tả nét sửa theo loại.
        internal static void Diff(Database db, MbtdLinkRec r, out int edited, out int erased, out string desc)
        {
            // A handle that no longer resolves, or no longer names an entity, counts as erased. A
            // live entity whose Sig differs counts as edited and is tallied under KindOf.
            edited = 0; erased = 0;
            var byKind = new Dictionary<string, int>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var kv in r.Ents)
                {
                    var id = IdOf(db, kv.Key);
                    if (id.IsNull || id.IsErased) { erased++; continue; }
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) { erased++; continue; }
                    if (Sig(ent) != kv.Value) { edited++; string k = KindOf(ent); int n; byKind.TryGetValue(k, out n); byKind[k] = n + 1; }
                }
                tr.Commit();
            }
            // Kinds are listed by count, highest first, so three text edits and one dimension edit
            // give "3 chữ, 1 DIM". Ties keep first-seen order because OrderByDescending is stable,
            // and desc is empty when nothing was edited.
            desc = string.Join(", ", byKind.OrderByDescending(kv => kv.Value).Select(kv => kv.Value.ToString(CI) + " " + kv.Key).ToArray());
        }
        // Nét này là cái gì: block → cửa / thang máy / nội thất, chữ, DIM, rồi theo tên lớp
        // (tường / lan can, cột, trục), còn lại = nét khác.
        private static string KindOf(Entity e)
        {
            // The layer is upper-cased for the checks below, and a null layer is treated as empty.
            string ly = (e.Layer ?? "").ToUpperInvariant();
            var br = e as BlockReference;
            if (br != null)
            {
                string nm = "";
                // For dynamic blocks, the name comes from the definition in
                // DynamicBlockTableRecord rather than from the reference's own Name. A failure
                // leaves the name empty.
                try { nm = br.IsDynamicBlock ? ((BlockTableRecord)br.DynamicBlockTableRecord.GetObject(OpenMode.ForRead)).Name : br.Name; } catch { }
                string N = nm.ToUpperInvariant();
                // Order matters: a block reference always returns inside this branch, so a block
                // on a wall layer is never counted under walls.
                if (N.Contains("CỬA") || N.Contains("CUA") || ly.Contains("CUA")) return "cửa / cửa sổ";
                if (N.Contains("THANG MÁY")) return "thang máy";
                return "đồ nội thất / block";
            }
            // Text and dimensions are classified before the layer checks, so text on a column
            // layer counts as text.
            if (e is MText || e is DBText) return "chữ";
            if (e is Dimension) return "DIM";
            if (ly.Contains("TUONG") || ly.Contains("LANCAN") || ly.Contains("RAO")) return "tường / lan can";
            if (ly.Contains("COT")) return "cột";
            if (ly.Contains("TRUC")) return "trục";
            return "nét khác";
        }
        /// <summary>
        /// Erases every tracked entity still present, then the entities of each listed view along
        /// with that view's VNM_VIEWS entry and Xrecord, and returns the combined count. The link
        /// record itself stays in place; Remove deletes it.
        /// </summary>
        internal static int Erase(Database db, MbtdLinkRec r)
        {
            int erased = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var key in r.Ents.Keys)
                {
                    var id = IdOf(db, key);
                    if (id.IsNull || id.IsErased) continue;
                    // Passing false for openErased, together with the IsErased check above, keeps
                    // entities that are already erased out of the count.
                    var ent = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;
                    if (ent != null) { ent.Erase(); erased++; }
                }
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (nod.Contains("VNM_VIEWS") && r.Views.Count > 0)   // dọn cả các view ghi kèm bản này.
                {
                    var dd = (DBDictionary)tr.GetObject(nod.GetAt("VNM_VIEWS"), OpenMode.ForWrite);
                    foreach (var vk in r.Views)
                        if (dd.Contains(vk))
                        {
                            var vid = dd.GetAt(vk);
                            foreach (var h in ViewHandles(tr, vid))
                            {
                                var eid = IdOf(db, h);
                                if (eid.IsNull || eid.IsErased) continue;
                                var ent = tr.GetObject(eid, OpenMode.ForWrite, false) as Entity;
                                if (ent != null) { ent.Erase(); erased++; }
                            }
                            // The view entry is removed before its Xrecord is erased, the same
                            // order that Remove uses.
                            dd.Remove(vk); tr.GetObject(vid, OpenMode.ForWrite).Erase();
                        }
                }
                tr.Commit();
            }
            return erased;
        }

        // ---- file & bản sao lưu ----
        internal static MbtdHead Head(string path)
        {
            // Reads only the first 8192 characters, so a marker or field beyond that point is not
            // seen. Files lacking both the quoted "Free" and "Dalmerix" markers give null. Each
            // field takes the first match in that text, and any failure, including a Rev too large
            // for long, gives null.
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                string t;
                // FileShare ReadWrite and Delete let the header be read while another process
                // holds the file open for writing.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs, new UTF8Encoding(false)))
                {
                    var c = new char[8192]; int k = sr.Read(c, 0, c.Length); t = new string(c, 0, k);
                }
                if (!t.Contains("\"Free\"") && !t.Contains("\"Dalmerix\"")) return null;
                var h = new MbtdHead();
                var m = Regex.Match(t, "\"Id\"\\s*:\\s*\"([^\"]*)\""); if (m.Success) h.Id = m.Groups[1].Value;
                m = Regex.Match(t, "\"Rev\"\\s*:\\s*(\\d+)"); if (m.Success) h.Rev = long.Parse(m.Groups[1].Value, CI);
                m = Regex.Match(t, "\"By\"\\s*:\\s*\"([^\"]*)\""); if (m.Success) h.By = m.Groups[1].Value;
                m = Regex.Match(t, "\"Saved\"\\s*:\\s*\"([^\"]*)\""); if (m.Success) h.Saved = m.Groups[1].Value;
                return h;
            }
            catch { return null; }
        }

        // Thư mục để lưu: cạnh bản vẽ (bản vẽ đã đặt tên), không thì Documents\Dalmerix MBTD.
        internal static string DrawingDir(Autodesk.AutoCAD.ApplicationServices.Document doc, out bool named)
        {
            // The drawing's own folder is used only when the document name is a rooted path and
            // DWGTITLED is 1. Any exception while checking falls back to the default folder, with
            // named left false.
            named = false;
            try
            {
                string nm = doc != null ? doc.Name : null;
                var tit = ACApp.GetSystemVariable("DWGTITLED");
                if (!string.IsNullOrEmpty(nm) && Path.IsPathRooted(nm) && Convert.ToInt32(tit, CI) == 1)
                { named = true; return Path.GetDirectoryName(nm); }
            }
            catch { }
            var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Dalmerix MBTD");
            // NoAutoSave redirects to a temp subfolder. The fallback folder is created if missing,
            // while the drawing's own folder is returned as is.
            if (MbtdEdit.NoAutoSave) d = Path.Combine(Path.GetTempPath(), "dalmerix_mbtd_test");
            Directory.CreateDirectory(d);
            return d;
        }
        // Trùng tên: dùng lại file cũ nếu cùng Id, không thì thêm “ (2)”, “ (3)”...
        internal static string DefaultPath(Autodesk.AutoCAD.ApplicationServices.Document doc, PgFree e)
        {
            // named is true only when doc is non-null, so doc.Name below is read only in that
            // case.
            bool named;
            var dir = DrawingDir(doc, out named);
            // Unnamed drawings get a name built from the size in thousands: W 12500 and D 20000
            // with 3 levels give "MBTD 12.5x20 3 tang".
            string baseName = named
                ? Path.GetFileNameWithoutExtension(doc.Name) + " - MBTD"
                : "MBTD " + (e.O.W / 1000d).ToString("0.##", CI) + "x" + (e.O.D / 1000d).ToString("0.##", CI) + " " + e.O.Levels.Count.ToString(CI) + " tang";
            string id = e.Doc != null ? e.Doc.Id : null;
            // Tries the base name, then " (2)" up to " (99)". The first path that is free, or
            // whose header Id equals the current Id, wins, so saving the same data again
            // overwrites its own file. An empty or missing Id never matches.
            for (int k = 1; k < 100; k++)
            {
                string full = Path.Combine(dir, baseName + (k > 1 ? " (" + k.ToString(CI) + ")" : "") + ".mbtd");
                var h = Head(full);
                if (!File.Exists(full) || (h != null && !string.IsNullOrEmpty(id) && h.Id == id)) return full;
            }
            // When all 99 names are taken by other Ids, a timestamped name is used instead.
            return Path.Combine(dir, baseName + " " + DateTime.Now.ToString("yyyyMMdd_HHmmss", CI) + ".mbtd");
        }

        // Sao lưu bản vẽ ra file mới có dấu thời gian.
        internal static string Backup(Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            // Wblock copies the whole drawing into a separate Database, which is saved in the
            // current DWG format to a Dalmerix_saoluu subfolder and then disposed. The path of the
            // copy is returned.
            bool named;
            var dir = Path.Combine(DrawingDir(doc, out named), "Dalmerix_saoluu");
            Directory.CreateDirectory(dir);
            string p = Path.Combine(dir, (named ? Path.GetFileNameWithoutExtension(doc.Name) : "Ban ve")
                + " - truoc MBTDNAP " + DateTime.Now.ToString("yyyyMMdd_HHmmss", CI) + ".dwg");
            using (var snap = (Database)doc.Database.Wblock())
                snap.SaveAs(p, DwgVersion.Current);
            return p;
        }

        // Thông tin tóm gọn: tổng số nét, số view, số nét theo lớp/loại.
        internal static string Info(Database db, MbtdLinkRec r)
        {
            // Counts are keyed by layer/type and kept in ordinal order, so the output order does
            // not depend on culture.
            var cnt = new SortedDictionary<string, int>(StringComparer.Ordinal);
            int total = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Handles from the record and from each listed view are pooled. A handle that
                // appears in both is counted twice, and handles that no longer resolve are
                // skipped.
                var hs = r.Ents.Keys.ToList();
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (nod.Contains("VNM_VIEWS"))
                {
                    var dd = (DBDictionary)tr.GetObject(nod.GetAt("VNM_VIEWS"), OpenMode.ForRead);
                    foreach (var vk in r.Views) if (dd.Contains(vk)) hs.AddRange(ViewHandles(tr, dd.GetAt(vk)));
                }
                foreach (var h in hs)
                {
                    var id = IdOf(db, h); if (id.IsNull || id.IsErased) continue;
                    var ent = tr.GetObject(id, OpenMode.ForRead) as Entity; if (ent == null) continue;
                    string k = ent.Layer + "/" + ent.GetType().Name;
                    int n; cnt.TryGetValue(k, out n); cnt[k] = n + 1; total++;
                }
                tr.Commit();
            }
            // The result is a Lisp-style list, so 5 entities and 1 view could give (5 1 ("A/Line"
            // . 3) ("B/Circle" . 2)). Backslashes become slashes and double quotes become single
            // quotes, so each key stays one quoted string.
            return "(" + total.ToString(CI) + " " + r.Views.Count.ToString(CI) + " " + string.Join(" ", cnt.Select(kv => "(\"" + kv.Key.Replace("\\", "/").Replace("\"", "'") + "\" . " + kv.Value.ToString(CI) + ")").ToArray()) + ")";
        }
        /// <summary>
        /// Writes points as "x,y" with at most two decimals, separated by spaces, so 1.234 becomes
        /// 1.23; null gives an empty string. Each array needs at least two values.
        /// </summary>
        internal static string LotStr(List<double[]> lot)
        {
            return lot == null ? "" : string.Join(" ", lot.Select(q => q[0].ToString("0.##", CI) + "," + q[1].ToString("0.##", CI)).ToArray());
        }
        /// <summary>
        /// Reverses LotStr: tokens that are not exactly two invariant-culture numbers are skipped.
        /// Empty input, or fewer than three valid points, gives null, so only a list of three or
        /// more points is returned.
        /// </summary>
        internal static List<double[]> LotParse(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var lot = new List<double[]>();
            foreach (var tok in s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var xy = tok.Split(','); double x, y;
                if (xy.Length == 2 && double.TryParse(xy[0], NumberStyles.Float, CI, out x) && double.TryParse(xy[1], NumberStyles.Float, CI, out y)) lot.Add(new[] { x, y });
            }
            return lot.Count >= 3 ? lot : null;
        }
    }
}
