/*
 * Reads the active drawing's model space in one pass and sorts each entity by type, layer and
 * attached XRecord into rooms, walls, columns, railings, openings, furniture, plan titles,
 * dimensions and axis lines, then returns a nested dictionary of lists, counts and notes. Plan can
 * narrow the scan to a window rectangle and caps each list at a clamped limit, but it keeps
 * counting every match, so a count can be larger than its list. After the scan it adds linked
 * views from the named-objects dictionary, storeys and MBTD links, each in its own try so a
 * failure only drops that key. Index builds a catalogue of library blocks with their dynamic
 * states, numeric parameters and approximate size. It reuses an in-memory copy and a JSON file on
 * disk while the library signature is unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

// Hiểu bản vẽ theo quy ước lớp / XRecord của Dalmerix:
//  • phòng = chữ (MText/DBText) mang XRecord KT_ROOM, tường = KT-TUONG,
//    cửa = KT_DOOR / KT_OPENING (+ KT_HOST = tường chủ), lan can = KT-LANCAN, cột = KT-COT.
//  • Nội thất/thiết bị: KT-NOITHAT (+ VNM_NT).
//  • Bản vẽ CHƯA dùng Dalmerix (vẽ nét thường) → schema báo hint.
namespace TorvoLia {
static partial class AiDalmerix
{
    // ── SCHEMA: bóc trích có cấu trúc theo quy ước Dalmerix ──
    internal static object Plan(Dictionary<string, object> a)
    {
        // Plan reads whichever document is active; with none open it throws instead of returning
        // an empty result.
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null) throw new InvalidOperationException("AutoCAD chưa mở bản vẽ nào");
        Database db = doc.Database;
        double[] win = null;
        // The window is used only when the array has at least four items; the first four are
        // converted to doubles, extra items are ignored and a shorter array leaves win null.
        var wl = AiJson.Arr(AiJson.Get(a, "window"));
        if (wl != null && wl.Count >= 4) win = wl.Take(4).Select(x => Convert.ToDouble(x, CI)).ToArray();
        // The requested limit is clamped to 10..1000 and defaults to 300: 5 becomes 10, 5000
        // becomes 1000, and 250.7 is truncated to 250.
        int limit = (int)Math.Max(10, Math.Min(1000, AiJson.Num(a, "limit", 300)));

        var res = new Dictionary<string, object>();
        var rooms = new List<object>(); var walls = new List<object>();
        var opens = new List<object>(); var cols = new List<object>();
        var furn = new List<object>();  var titles = new List<object>();
        // These counters go up for every match, even after the matching list has reached limit;
        // comparing them with the list sizes decides the truncation note at the end.
        int rC = 0, wC = 0, oC = 0, fC = 0, cC = 0, lC = 0;
        int dimC = 0, axC = 0;
        // A SortedDictionary keeps the per-block furniture tally ordered by block name in the
        // output.
        var byBlock = new SortedDictionary<string, int>();

        // Every object is opened ForRead and the transaction is never committed, so the scan does
        // not change the drawing.
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                // Each entity is claimed by the first branch below that it matches, because every
                // branch ends with continue: dimensions, then lines on a layer ending in TRUC,
                // then any text, then walls, railings and columns, and only what is left is tested
                // as a block reference.
                var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                if (e == null) continue;
                // Layers are compared upper-cased, so the layer tests below ignore case.
                string lyU = e.Layer.ToUpperInvariant();

                // ── KÍCH THƯỚC & TRỤC: chỉ đếm ──
                if (e is Dimension)
                { if (In(Box(e), win)) dimC++; continue; }
                // Only Line entities count as axis lines; a polyline on such a layer falls through
                // to the later tests.
                if (lyU.EndsWith("TRUC") && e is Line)
                { if (In(Box(e), win)) axC++; continue; }

                // ── CHỮ: PHÒNG (KT_ROOM) hoặc tiêu đề mặt bằng ("MAT BANG TANG 1", "MẶT BẰNG KẾT CẤU") ──
                if (e is MText || e is DBText)
                {
                    // Text without a KT_ROOM record is never a room; it is only checked as a
                    // possible plan title and then skipped.
                    var rd = X(e, "KT_ROOM");
                    if (rd == null)
                    {
                        string t0 = e is MText ? ((MText)e).Text : ((DBText)e).TextString;
                        // Titles stop being collected at 60, and unlike rooms they are not counted
                        // past that cap.
                        if (t0 != null && Plain(t0).Contains("MAT BANG") && titles.Count < 60)
                        {
                            var tb0 = Box(e);
                            // The title position is the midpoint of the box's first/third and
                            // second/fourth values, and it is null when Box returned null.
                            if (In(tb0, win)) titles.Add(new Dictionary<string, object> {
                                {"text", t0.Replace("\r", " ").Replace("\n", " ")},
                                {"at", tb0 != null ? new[]{ R((tb0[0]+tb0[2])/2), R((tb0[1]+tb0[3])/2) } : null}});
                        }
                        continue;
                    }

                    // (1) PHÒNG — Dalmerix tự khai vào XRecord KT_ROOM của chữ
                    var b = Box(e);
                    if (In(b, win))
                    {
                        rC++;
                        if (rooms.Count < limit)
                        {
                            // Room strings are read by position: item 0 is the code, 1 the name, 2
                            // the floor finish and 3 the level; a missing or empty item leaves its
                            // key out, except name, which defaults to an empty string.
                            var k = XS(rd);
                            var room = new Dictionary<string, object> {
                                {"handle", e.Handle.ToString()}, {"name", k.Count>1 ? k[1] : ""} };
                            if (k.Count > 0 && k[0] != "") room["code"] = k[0];
                            if (k.Count > 3 && k[3] != "") room["level"] = k[3];
                            if (k.Count > 2 && k[2] != "") room["floor_finish"] = k[2];
                            room["label_at"] = new[] { R((b[0]+b[2])/2), R((b[1]+b[3])/2) };
                            // biên / diện tích nếu tìm thấy đối tượng biên
                            string bh = XH(rd);
                            ObjectId boundId;
                            // The stored handle is parsed as hexadecimal, so "2A3F" becomes 10815;
                            // the boundary is used only when that handle resolves to an object
                            // that is not erased, and otherwise the placeholder text is stored.
                            if (bh != null && doc.Database.TryGetObjectId(new Handle(Convert.ToInt64(bh,16)), out boundId) && !boundId.IsErased)
                            {
                                var be = tr.GetObject(boundId, OpenMode.ForRead) as Entity;
                                if (be != null)
                                {
                                    room["boundary"] = bh; room["box"] = Box(be);
                                    try {
                                        var cv = be as Curve;
                                        // The area comes from a Curve or a Region, and any other
                                        // type gives 0. It is divided by 1e6 and rounded to two
                                        // places, so 12,345,678 becomes 12.35. If the area read
                                        // throws, area_m2 is left out.
                                        double ar = cv != null ? cv.Area : (be is Region ? ((Region)be).Area : 0);
                                        room["area_m2"] = Math.Round(ar / 1e6, 2);
                                    } catch {}
                                    var poly = be as Polyline;
                                    // Vertices are listed only for Polyline boundaries with at
                                    // most 60 of them; other boundaries give only box and area.
                                    if (poly != null && poly.NumberOfVertices <= 60)
                                    {
                                        var pts = new List<object>();
                                        for (int i = 0; i < poly.NumberOfVertices; i++)
                                        { Point2d p = poly.GetPoint2dAt(i); pts.Add(new[] { R(p.X), R(p.Y) }); }
                                        room["points"] = pts;
                                    }
                                }
                            }
                            else room["boundary"] = "(mất biên — CNPH cập nhật)";
                            rooms.Add(room);
                        }
                    }
                    // This continue stops room text from reaching the wall and block tests,
                    // whether or not the room was listed.
                    continue;
                }
                // (2) TƯỜNG — lớp KT-TUONG (Region / Polyline)
                if (lyU == "KT-TUONG" && (e is Region || e is Polyline))
                {
                    // Only a Region or Polyline on exactly KT-TUONG is a wall; other types on that
                    // layer fall through and are dropped because they are not block references.
                    var b = Box(e);
                    if (!In(b, win)) continue;
                    wC++;
                    if (walls.Count < limit)
                    {
                        var wl2 = new Dictionary<string, object> {
                            {"handle", e.Handle.ToString()}, {"type", e is Region ? "REGION" : "POLYLINE"}, {"box", b} };
                        // The plan area is divided by 1e6 and rounded to three places; if reading
                        // it throws, plan_area_m2 is omitted.
                        try { wl2["plan_area_m2"] = Math.Round((e is Region ? ((Region)e).Area : ((Curve)e).Area) / 1e6, 3); } catch {}
                        // KT_QTY strings are used only when there are at least four: items 1..3
                        // give code, level and material, and item 0 is unused; the first two
                        // numbers give height and thickness, rounded to whole units.
                        var qd = X(e, "KT_QTY"); var k = XS(qd); var n2 = XN(qd);
                        if (k.Count >= 4) { wl2["code"] = k[1]; wl2["level"] = k[2]; wl2["material"] = k[3]; }
                        if (n2.Count >= 2) { wl2["height"] = Math.Round(n2[0]); wl2["thickness"] = Math.Round(n2[1]); }
                        walls.Add(wl2);
                    }
                    continue;
                }
                // Any entity on KT-LANCAN, block references included, is only counted here, so it
                // is never reported as an opening or as furniture.
                if (lyU == "KT-LANCAN") { if (In(Box(e), win)) lC++; continue; }
                // Only Polylines count as columns; other types on KT-COT fall through to the block
                // test.
                if (lyU == "KT-COT" && e is Polyline)
                {
                    var b = Box(e);
                    if (In(b, win)) { cC++;
                        if (cols.Count < limit) cols.Add(new Dictionary<string, object> { {"handle", e.Handle.ToString()}, {"box", b} });
                    }
                    continue;
                }
                // (3) CỬA — block mang KT_DOOR / KT_OPENING hoặc nằm trên KT-CUA-DI / KT-CUA-SO
                var brb = e as BlockReference;
                // Past this point only block references are considered; anything not claimed above
                // is ignored.
                if (brb == null) continue;
                var dd = X(e, "KT_DOOR"); var op = X(e, "KT_OPENING");
                // An opening is recognised either by its XRecord or by its layer, and this test
                // comes before the furniture test, so a block on KT-NOITHAT that carries KT_DOOR
                // is reported as an opening.
                if (dd != null || op != null || lyU == "KT-CUA-DI" || lyU == "KT-CUA-SO")
                {
                    var b = VisBox(db, tr, brb);
                    if (!In(b, win)) continue;
                    oC++;
                    // The opening is counted before the cap check, so oC keeps rising after opens
                    // is full.
                    if (opens.Count >= limit) continue;
                    // kind is "window" only on layer KT-CUA-SO, so a KT_OPENING block on any other
                    // layer is reported as "door"; rotation is converted from radians to degrees
                    // with one decimal, so 1.5708 becomes 90.0.
                    var door = new Dictionary<string, object> {
                        {"handle", e.Handle.ToString()}, {"block", EffName(tr, brb)},
                        {"kind", lyU=="KT-CUA-SO" ? "window" : "door"},
                        {"insert", new[] { R(brb.Position.X), R(brb.Position.Y) }},
                        {"rotation_deg", Math.Round(brb.Rotation*180/Math.PI, 1)},
                        {"box", b} };
                    // Code, width, height and material are read only from the KT_DOOR record,
                    // never from KT_OPENING.
                    var k = XS(dd); var n2 = XN(dd);
                    if (k.Count > 0 && k[0] != "") door["code"] = k[0];
                    if (n2.Count > 0) door["width"] = Math.Round(n2[0]);
                    if (n2.Count > 1) door["height"] = Math.Round(n2[1]);
                    if (k.Count > 1 && k[1] != "") door["material"] = k[1];
                    var q2 = XN(X(e, "KT_QTY"));
                    // sill is the second KT_QTY number and is kept only for windows.
                    if (q2.Count > 1 && door["kind"].Equals("window")) door["sill"] = Math.Round(q2[1]);
                    string wh = XH(X(e, "KT_HOST"));
                    if (wh != null) door["host_wall"] = wh; // liên kết tường↔cửa Dalmerix
                    Dyn(brb, door, 4);
                    opens.Add(door);
                    continue;
                }
                // (4) NỘI THẤT / THIẾT BỊ (KT-NOITHAT + VNM_NT) — đếm theo block vào byBlock
                if (lyU == "KT-NOITHAT")
                {
                    var b = VisBox(db, tr, brb);
                    if (!In(b, win)) continue;
                    // The count and the per-block tally are updated before the cap check, so
                    // furniture_by_block totals every matching block even when furn is cut short.
                    fC++;
                    string blk = EffName(tr, brb);
                    // TryGetValue leaves c at 0 for a new block name, so the first sighting stores
                    // 1.
                    int c; byBlock.TryGetValue(blk, out c); byBlock[blk] = c + 1;
                    if (furn.Count >= limit) continue;
                    var f = new Dictionary<string, object> {
                        {"handle", e.Handle.ToString()}, {"block", blk}, {"box", b},
                        {"rotation_deg", Math.Round(brb.Rotation*180/Math.PI, 1)} };
                    var nt = XS(X(e, "VNM_NT"));
                    // Only the first VNM_NT string is kept, under the key auto.
                    if (nt.Count > 0) f["auto"] = nt[0];
                    Dyn(brb, f, 3);
                    furn.Add(f);
                }
            }

            // (5) LIÊN KẾT KHUNG NHÌN — XRecord trong từ điển VNM_VIEWS của NOD.
            var linked = new List<object>();
            try
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (nod.Contains("VNM_VIEWS"))
                {
                    var vd = (DBDictionary)tr.GetObject(nod.GetAt("VNM_VIEWS"), OpenMode.ForRead);
                    foreach (DBDictionaryEntry en in vd)
                    {
                        // At most 100 linked-view entries are returned.
                        if (linked.Count >= 100) break;
                        var xr = tr.GetObject(en.Value, OpenMode.ForRead) as Xrecord;
                        string kind = null;
                        if (xr != null && xr.Data != null) using (var rb = xr.Data) {
                            // kind is the first string-typed value in the XRecord data; a record
                            // with no string leaves kind null.
                            var t = rb.AsArray().FirstOrDefault(x => x.Value is string);
                            if (t.Value != null) kind = (string)t.Value;
                        }
                        linked.Add(new Dictionary<string, object> {
                            {"key", en.Key}, {"kind", kind} });
                    }
                }
            }
            catch {}
            // If the dictionary is absent or reading it throws, linked_views is omitted.
            if (linked.Count > 0) res["linked_views"] = linked;
        }

        // Tầng + liên kết MBTD
        try {
            var sys = Storage.Load(db, false);
            var sts = Storeys.Get(sys);
            // Storey region and origin are null when HasRegion is false; the whole storeys key is
            // omitted when there are none or loading throws.
            if (sts.Count > 0) res["storeys"] = sts.Select(s => (object)new Dictionary<string, object> {
                {"name", s.Name}, {"elevation", s.Elev},
                {"region", s.HasRegion ? new[] { R(s.X0), R(s.Y0), R(s.X1), R(s.Y1) } : null},
                {"origin", s.HasRegion ? new[] { R(s.Ox), R(s.Oy) } : null},
                {"architectural", s.Arch} }).ToList();
        } catch {}
        try
        {
            var links = MbtdLink.All(db);
            // objects reports only how many entities the link holds, not the entities themselves.
            if (links.Count > 0) res["mbtd_links"] = links.Select(r => (object)new Dictionary<string, object> {
                {"key", r.Key}, {"file", r.Path}, {"drawn", r.Drawn}, {"objects", r.Ents.Count} }).ToList();
        }
        catch {}

        // counts is always present, with zeros when nothing matched.
        res["counts"] = new Dictionary<string, object> {
            {"rooms", rC}, {"walls", wC}, {"openings", oC}, {"furniture", fC}, {"columns", cC},
            {"railings", lC}, {"axis_lines", axC}, {"dimensions", dimC} };
        if (titles.Count > 0) res["plan_titles"] = titles;
        res["rooms"] = rooms; res["walls"] = walls; res["openings"] = opens;
        if (cols.Count > 0) res["columns"] = cols;
        res["furniture_by_block"] = byBlock; // tổng hợp: nhóm nội thất × số lượng
        // The full furniture list is returned when furniture_detail asks for it or when it holds
        // at most 40 items; otherwise only the per-block totals are returned.
        bool detail = AiJson.Bool(a, "furniture_detail", false) || furn.Count <= 40;
        if (detail) res["furniture"] = furn;
        // The truncation note is raised only from the room, wall and opening counts.
        if (rC > rooms.Count || wC > walls.Count || oC > opens.Count)
            res["note"] = "Danh sách bị cắt ở " + limit + " mục — thu hẹp bằng window [xmin,ymin,xmax,ymax].";
        // The hint appears only when neither a room nor a wall was counted.
        if (rC == 0 && wC == 0)
            res["hint"] = "Không thấy tường / phòng Dalmerix (KT-TUONG, KT_ROOM): bản vẽ có thể vẽ bằng nét thường — xem acad_entities / acad_layers.";
        return res;
    }

    // ── THƯ VIỆN DALMERIX: chỉ mục block vẽ sẵn (By Category) ──
    // Mỗi mục = 1 block (thường là block động): state (Type) + params (WIDTH/HEIGHT….)
    static List<LibEntry> Index(out string note)
    {
        note = null;
        var keys = LibStore.Keys();
        // An empty key list returns a fresh empty list with a note and caches nothing.
        if (keys.Count == 0) { note = "Không tìm thấy thư viện By Category (cài lại Dalmerix)."; return new List<LibEntry>(); }
        // The signature joins "key:length:ticks" for each source file with "|", so a change to the
        // key set or to any file's size or write time forces a rebuild.
        string sig = string.Join("|", keys.Select(k => { var s = LibStore.Source(k);
            var fi = new FileInfo(s); return k + ":" + fi.Length + ":" + fi.LastWriteTimeUtc.Ticks; }).ToArray());
        // The in-memory copy is returned as is while the signature matches.
        if (libIdx != null && libSig == sig) return libIdx;
        // cache JSON trên đĩa: không bóc lại thư viện mỗi lần
        string ip = Path.Combine(AiBridge.Dir, "lib_index.json");
        try {
            if (File.Exists(ip)) {
                // The disk file is used only when its stored sig equals the current one; parse
                // errors are swallowed and lead to a full rebuild.
                var cached = AiJson.Obj(AiJson.Parse(File.ReadAllText(ip, Encoding.UTF8)));
                if (AiJson.Str(cached, "sig", "") == sig) {
                    var list = new List<LibEntry>();
                    foreach (object o in (AiJson.Arr(AiJson.Get(cached, "blocks")) ?? new List<object>())) {
                        var c = AiJson.Obj(o); if (c == null) continue;
                        var e = new LibEntry { Group = AiJson.Str(c, "group", ""), Block = AiJson.Str(c, "block", ""),
                            W = AiJson.Num(c, "w", 0), H = AiJson.Num(c, "h", 0) };
                        foreach (object s in (AiJson.Arr(AiJson.Get(c, "states")) ?? new List<object>())) e.States.Add(Convert.ToString(s, CI));
                        e.Params = AiJson.Arr(AiJson.Get(c, "params")) ?? new List<object>();
                        list.Add(e);
                    }
                    libIdx = list; libSig = sig; return list;
                }
            }
        } catch {}
        var res = new List<LibEntry>(); var errs = new List<string>();
        foreach (string key in keys)
        {
            try
            {
                // Each group is read into its own Database, created without a default drawing and
                // not tied to a document, and disposed after use.
                using (var grp = new Database(false, true))
                {
                    // A group that cannot be read is recorded in errs and skipped.
                    if (!LibStore.Read(grp, key)) { errs.Add(key); continue; }
                    // Block names are deduplicated within a group without regard to case; the same
                    // name in two groups still gives two entries.
                    var groupIdx = new Dictionary<string, LibEntry>(StringComparer.OrdinalIgnoreCase);
                    using (var tr = grp.TransactionManager.StartTransaction())
                    {
                        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(grp), OpenMode.ForRead);
                        foreach (ObjectId id in ms)
                        {
                            var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                            if (br == null) continue;
                            string block = EffName(tr, br);
                            // n is true only for the first reference of a block within this group.
                            LibEntry e; bool n = !groupIdx.TryGetValue(block, out e);
                            if (n) { e = new LibEntry { Group = key, Block = block }; groupIdx[block] = e; res.Add(e); }
                            // dynamic properties: state + params
                            try {
                                using (var coll = br.DynamicBlockReferencePropertyCollection)
                                {
                                    foreach (DynamicBlockReferenceProperty p in coll)
                                    {
                                        if (p.PropertyName == "Origin") continue;
                                        object[] av = null;
                                        // If listing allowed values throws, av stays null and the
                                        // property adds no states or value list.
                                        try { av = p.GetAllowedValues(); } catch {}
                                        // String-valued properties are treated as state lists, and
                                        // allowed values from every reference are merged without
                                        // duplicates.
                                        if (p.Value is string)
                                        {   // State: gom danh sách Type khả dĩ
                                            if (av != null) foreach (object s in av)
                                            {
                                                string v = Convert.ToString(s, CI);
                                                if (!e.States.Contains(v)) e.States.Add(v);
                                            }
                                        }
                                        else if (n && !p.ReadOnly && !p.PropertyName.StartsWith("_")
                                            && (p.Value is double || p.Value is short || p.Value is int))
                                        {
                                            // Numeric parameters come only from the first
                                            // reference and skip read-only and underscore-prefixed
                                            // names; values are rounded to one decimal, with at
                                            // most 40 allowed values, so 1199.96 becomes 1200.0.
                                            var pm = new Dictionary<string, object> { {"name", p.PropertyName},
                                                {"value", Math.Round(Convert.ToDouble(p.Value, CI), 1)} };
                                            if (av != null && av.Length > 0) pm["values"] = av.Take(40).Select(v => (object)Math.Round(Convert.ToDouble(v, CI), 1)).ToList();
                                            e.Params.Add(pm);
                                        }
                                    }
                                }
                            } catch {}
                            // kích thước xấp xỉ: box hiển thị (ưu tiên trạng thái MẶT BẰNG)
                            if (e.W <= 0 || Plain(Convert.ToString(StateOf(br), CI)).StartsWith("MAT BANG"))
                            {
                                var vb = VisBox(grp, tr, br);
                                if (vb != null) { if (e.W <= 0 || Plain(Convert.ToString(StateOf(br), CI)).StartsWith("MAT BANG")) { e.W = Math.Round(vb[2]-vb[0]); e.H = Math.Round(vb[3]-vb[1]); } }
                            }
                        }
                        // Aborting discards the transaction, so nothing is written back to the
                        // library group.
                        tr.Abort();
                    }
                }
            }
            catch (Exception ex) { errs.Add(key + " (" + ex.Message + ")"); }
        }
        // If any group failed, the note names it and the disk file is not written, so a new
        // session reads the library again; the in-memory copy is still stored below.
        if (errs.Count > 0) note = "Không đọc được nhóm: " + string.Join(", ", errs.ToArray()) + " (thư viện cần bản quyền Dalmerix).";
        else try {
            var gj = new Dictionary<string, object> { { "sig", sig }, { "blocks", res.Select(x => (object)new Dictionary<string, object> {
                { "group", x.Group }, { "block", x.Block }, { "w", x.W }, { "h", x.H },
                { "states", x.States.Cast<object>().ToList() }, { "params", x.Params } }).ToList() } };
            Directory.CreateDirectory(AiBridge.Dir);
            // The index is written as UTF-8 without a byte-order mark.
            File.WriteAllText(ip, AiJson.Write(gj), new UTF8Encoding(false));
        } catch {}
        libIdx = res; libSig = sig; return res;
    }
}
}
