/*
 * Runs a fixed audit over the active AutoCAD drawing and returns a JSON-style dictionary of
 * findings grouped by check code. Audit builds one AuditGroup per AuditDefs row, then walks model
 * space once inside an open-close transaction, sending each entity by type to the checks the
 * "checks" filter allows while collecting text boxes and duplicate keys on the side. After that
 * scan, AuditPlan runs in a second transaction, keys shared by several handles become DUPLICATE
 * items, and a sort-and-sweep pass finds overlapping text. The small helpers snap geometry into
 * string keys so that coinciding shapes produce equal keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;

namespace TorvoLia
{
    internal static partial class AiDalmerix
    {
        // Quét bản vẽ theo checklist cứng. checks: "" = tất cả;
        // "XREF" = một mã; "A,B,C" = tập mã. Params: window [x0,y0,x1,y1] — chỉ quét đối tượng nằm trong vùng.
        internal static object Audit(Dictionary<string, object> a)
        {
            Document doc = Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) throw new InvalidOperationException("AutoCAD chưa mở bản vẽ nào");
            Database db = doc.Database;
            double[] win = null;
            List<object> w = AiJson.Arr(AiJson.Get(a, "window"));
            // The window filter applies only when at least four numbers are given; extra entries
            // are ignored, and with fewer than four the whole model space is scanned.
            if (w != null && w.Count >= 4) win = w.Take(4).Select(x => Convert.ToDouble(x, CI)).ToArray();
            string only = AiJson.Str(a, "checks", "").ToUpperInvariant();
            // An empty filter accepts every code; otherwise the upper-cased filter is split on
            // commas and entries are compared exactly, with no trimming.
            Func<string, bool> want = k => only == "" || only.Split(',').Contains(k);
            var t0 = DateTime.Now;
            var G = new Dictionary<string, AuditGroup>();
            // Each definition row supplies code, level, title, fix and hint, and an empty fix
            // becomes null; every code later indexed as G["..."] must exist here, or the indexer
            // throws KeyNotFoundException.
            foreach (var d in AuditDefs) G[d[0]] = new AuditGroup { Code = d[0], Level = d[1], Title = d[2], Fix = d[3] == "" ? (string)null : d[3], Hint = d[4] };
            int scanned = 0; var texts = new List<TextBox>();
            var dup = new Dictionary<string, List<string>>();
            // dup maps a snapped geometry key to all handles sharing it, and dupAt keeps the
            // bounds of the first entity seen for that key.
            var dupAt = new Dictionary<string, double[]>();
            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                if (want("XREF_MISSING"))
                {
                    // The missing-xref check reads the whole block table and is not limited by the
                    // window.
                    var bt2 = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                    foreach (ObjectId bid in bt2)
                    {
                        BlockTableRecord b = (BlockTableRecord)tr.GetObject(bid, OpenMode.ForRead);
                        if (b.IsFromExternalReference && !b.IsResolved) G["XREF_MISSING"].Add(new AuditItem { Msg = "\"" + b.Name + "\" — " + b.PathName });
                    }
                }
                BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    // Non-entities are skipped, but scanned counts every entity, including those
                    // the window check drops next.
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity; if (e == null) continue; scanned++;
                    string hnd = e.Handle.ToString(), lay = e.Layer, laU = lay.ToUpperInvariant();
                    // bd computes bounds through Box at most once per entity and reuses them; they
                    // may be null, which Mid passes through.
                    double[] bounds = null; Func<double[]> bd = () => bounds != null ? bounds : (bounds = Box(e));
                    if (win != null && !In(bd(), win)) continue;
                    // Entities carrying any XData are exempt from the LAYER0 and NOT_BYLAYER
                    // checks.
                    bool hasXd = HasXData(e);
                    if (want("LAYER0") && lay == "0" && !(e is Wipeout) && !hasXd) G["LAYER0"].Add(new AuditItem { H = { hnd }, At = Mid(bd()), Msg = Kind(e) });
                    if (want("NOT_BYLAYER") && !hasXd && ((e is Curve) || e is DBText || e is MText || e is Dimension) && !e.Color.IsByLayer && !e.Color.IsByBlock)
                        G["NOT_BYLAYER"].Add(new AuditItem { H = { hnd }, At = Mid(bd()), Msg = Kind(e) + " lớp " + lay + ": màu " + ColorName(e) });
                    if (e is DBText || e is MText)
                    {
                        string txt = e is MText mt ? mt.Text : ((DBText)e).TextString;
                        bool isRoom = X(e, "KT_ROOM") != null;
                        // Blank or whitespace-only text is reported as trash and skips the
                        // remaining text checks, but only when TRASH is requested.
                        if (want("TRASH") && (txt ?? "").Trim() == "") { G["TRASH"].Add(new AuditItem { H = { hnd }, At = Mid(bd()), Msg = "chữ rỗng, lớp " + lay }); continue; }
                        double[] tb = bd();
                        // Boxes with zero width or height are not collected for the overlap sweep.
                        if (tb != null && want("TEXT_OVERLAP") && tb[2] - tb[0] > 0 && tb[3] - tb[1] > 0) texts.Add(new TextBox { H = hnd, X0 = tb[0], Y0 = tb[1], X1 = tb[2], Y1 = tb[3], T = Short(txt) });
                        if (isRoom && (want("ROOM_NOBOUND") || want("ROOM_SMALL"))) RoomCheck(db, tr, e, G, want);
                        // The text key combines layer, the snapped lower-left corner of the bounds
                        // (0,0 when bounds are missing) and the exact content.
                        if (want("DUPLICATE")) Dup(dup, dupAt, "T|" + lay + "|" + K(tb == null ? 0 : tb[0]) + "," + K(tb == null ? 0 : tb[1]) + "|" + (txt ?? ""), hnd, tb);
                        continue;
                    }
                    var dim = e as Dimension;
                    if (dim != null) { if (want("DIM_OVERRIDE")) DimCheck(dim, G, bd()); continue; }
                    var ln = e as Line;
                    if (ln != null)
                    {
                        // Lines shorter than 0.5 units never get a duplicate key, even when TRASH
                        // is not requested.
                        if (ln.Length < 0.5) { if (want("TRASH")) G["TRASH"].Add(new AuditItem { H = { hnd }, At = Mid(bd()), Msg = "LINE dài " + Math.Round(ln.Length, 2) + ", lớp " + lay }); continue; }
                        // Ordering the endpoints ordinally gives a line and its reversed copy the
                        // same key.
                        if (want("DUPLICATE")) { string s = P(ln.StartPoint), en = P(ln.EndPoint); Dup(dup, dupAt, "L|" + lay + "|" + (string.CompareOrdinal(s, en) < 0 ? s + "|" + en : en + "|" + s), hnd, bd()); }
                        continue;
                    }
                    var pl = e as Polyline;
                    if (pl != null)
                    {
                        // If Length throws, len stays 0 and the polyline is treated as trash.
                        double len = 0; try { len = pl.Length; } catch { }
                        if (len < 0.5) { if (want("TRASH")) G["TRASH"].Add(new AuditItem { H = { hnd }, At = Mid(bd()), Msg = "POLYLINE dài " + Math.Round(len, 2) + ", lớp " + lay }); continue; }
                        // Polylines with more than 200 vertices are left out of the duplicate
                        // check.
                        if (want("DUPLICATE") && pl.NumberOfVertices <= 200) Dup(dup, dupAt, "P|" + lay + "|" + PolyKey(pl), hnd, bd());
                        continue;
                    }
                    var ci = e as Circle;
                    if (ci != null) { if (want("DUPLICATE")) Dup(dup, dupAt, "C|" + lay + "|" + P(ci.Center) + "|" + K(ci.Radius), hnd, bd()); continue; }
                    var arc = e as Arc;
                    // Angles are multiplied by 1000 before K snaps them, so arcs must match to
                    // about 0.0005 radians to share a key.
                    if (arc != null) { if (want("DUPLICATE")) Dup(dup, dupAt, "A|" + lay + "|" + P(arc.Center) + "|" + K(arc.Radius) + "|" + K(arc.StartAngle * 1000) + "|" + K(arc.EndAngle * 1000), hnd, bd()); continue; }
                    if (laU == "KT-TUONG" && e is Region)
                    {
                        if (want("WALL_NOQTY") && X(e, "KT_QTY") == null)
                        {
                            double area = 0; try { area = ((Region)e).Area; } catch { }
                            // Area is divided by 1e6 for the m² figure in the message, so
                            // 2,500,000 prints as 2.5.
                            G["WALL_NOQTY"].Add(new AuditItem { H = { hnd }, At = Mid(bd()), Msg = "tường (REGION) " + Math.Round(area / 1e6, 2) + " m² mặt bằng" });
                        }
                        continue;
                    }
                    var br = e as BlockReference;
                    if (br == null) continue;
                    // Only block references tagged KT_OPENING that carry neither view tag are
                    // checked for a host.
                    if (want("DOOR_UNHOSTED") && X(e, "KT_OPENING") != null && X(e, "KT_VIEW") == null && X(e, "VNM_VIEW") == null)
                    {
                        string host = XH(X(e, "KT_HOST"));
                        // The stored host is read as a hexadecimal handle; the host counts as live
                        // only if that handle resolves in this database to an object that is not
                        // erased.
                        bool live = host != null && db.TryGetObjectId(new Handle(Convert.ToInt64(host, 16)), out ObjectId hid) && !hid.IsErased;
                        if (!live) G["DOOR_UNHOSTED"].Add(new AuditItem { H = { hnd }, At = new[] { R(br.Position.X), R(br.Position.Y) }, Msg = EffName(tr, br) + (host == null ? "" : " (tường cũ đã xóa)") });
                    }
                    // The block key uses the effective name, position, rotation and X and Y scale;
                    // Z scale is not part of it.
                    if (want("DUPLICATE")) Dup(dup, dupAt, "B|" + lay + "|" + EffName(tr, br) + "|" + P(br.Position) + "|" + K(br.Rotation * 1000) + "|" + K(br.ScaleFactors.X * 1000) + "," + K(br.ScaleFactors.Y * 1000), hnd, bd());
                }
            } // end adds scan (OC txn)
            // Plan checks run in their own transaction after the model-space one has been
            // disposed.
            using (var tr2 = db.TransactionManager.StartOpenCloseTransaction()) { AuditPlan(db, tr2, G, want); }
            // Only keys shared by two or more handles are reported, as one item listing every
            // stacked copy.
            foreach (var kv in dup)
                if (kv.Value.Count > 1)
                {
                    string typ = kv.Key.Substring(0, 1), lay = kv.Key.Split('|')[1];
                    string what = typ == "L" ? "LINE" : typ == "P" ? "POLYLINE" : typ == "C" ? "CIRCLE" : typ == "A" ? "ARC" : typ == "T" ? "chữ" : "block";
                    if (typ == "B") what = "block " + kv.Key.Split('|')[2];
                    var item = new AuditItem { At = Mid(dupAt[kv.Key]), Msg = what + " ×" + kv.Value.Count + " chồng nhau, lớp " + lay };
                    item.H.AddRange(kv.Value);
                    G["DUPLICATE"].Add(item);
                }
            // TEXT_OVERLAP — quét chồng tọa độ (sort theo X, sweep); chữ trùng hệt cùng chỗ → bỏ qua
            if (texts.Count > 1)
            {
                // Sorting by left edge lets the inner loop stop as soon as a box starts right of
                // p's right edge.
                texts.Sort((p, q) => p.X0.CompareTo(q.X0));
                var seen = new HashSet<string>();
                // The 2000 cap is tested only between outer iterations, so one box with many
                // neighbours can push the count slightly past it.
                for (int i = 0; i < texts.Count && G["TEXT_OVERLAP"].Count < 2000; i++)
                {
                    var p = texts[i]; double ap = (p.X1 - p.X0) * (p.Y1 - p.Y0);
                    for (int j = i + 1; j < texts.Count && texts[j].X0 <= p.X1; j++)
                    {
                        var q = texts[j];
                        double ox = Math.Min(p.X1, q.X1) - Math.Max(p.X0, q.X0), oy = Math.Min(p.Y1, q.Y1) - Math.Max(p.Y0, q.Y0);
                        if (ox <= 0 || oy <= 0) continue;
                        double aq = (q.X1 - q.X0) * (q.Y1 - q.Y0);
                        // The intersection must cover at least 20% of the smaller box: for areas
                        // 20 and 8 the threshold is 1.6, so an overlap of 0.5×2=1 is skipped and
                        // 1×2=2 is reported.
                        if (ox * oy < 0.2 * Math.Min(ap, aq)) continue;
                        // Identical shortened text with corners within one unit is treated as a
                        // stacked copy and left to the duplicate check.
                        if (p.T == q.T && Math.Abs(p.X0 - q.X0) < 1 && Math.Abs(p.Y0 - q.Y0) < 1) continue;
                        string key = p.H + "|" + q.H; if (!seen.Add(key)) continue;
                        // The reported point is the centre of the intersection rectangle.
                        G["TEXT_OVERLAP"].Add(new AuditItem { H = { p.H, q.H }, At = new[] { R((Math.Max(p.X0, q.X0) + Math.Min(p.X1, q.X1)) / 2), R((Math.Max(p.Y0, q.Y0) + Math.Min(p.Y1, q.Y1)) / 2) }, Msg = "\"" + p.T + "\" đè \"" + q.T + "\"" });
                    }
                }
            }
            // Groups keep AuditDefs order and empty ones are dropped.
            var groups = AuditDefs.Select(d => G[d[0]]).Where(g => g.Count > 0).ToList();
            LastAudit = groups; LastAuditDoc = doc.Name; LastAuditAt = DateTime.Now;
            // Items per group are capped at ShowItems and handles per item at 20, while count and
            // total still reflect every finding.
            var res = new Dictionary<string, object> {
                { "doc", doc.Name }, { "model_entities", scanned }, { "seconds", Math.Round((DateTime.Now - t0).TotalSeconds, 1) },
                { "total", groups.Sum(g => g.Count) },
                { "by_level", new Dictionary<string, object> { { "loi", groups.Where(g => g.Level == "loi").Sum(g => g.Count) }, { "canh_bao", groups.Where(g => g.Level == "canh_bao").Sum(g => g.Count) }, { "goi_y", groups.Where(g => g.Level == "goi_y").Sum(g => g.Count) } } },
                { "groups", groups.Select(g => (object)new Dictionary<string, object> { { "code", g.Code }, { "level", g.Level }, { "title", g.Title }, { "count", g.Count }, { "fix", g.Fix }, { "hint", g.Hint }, { "items", g.Items.Take(ShowItems).Select(it => (object)new Dictionary<string, object> { { "handles", it.H.Take(20).Cast<object>().ToList() }, { "at", it.At }, { "msg", it.Msg } }).ToList() } }).ToList() },
                { "summary", AuditSummary(groups) }
            };
            if (groups.Count == 0) res["note"] = "Không thấy lỗi nào trong các mục soát.";
            return res;
        }

        internal static string AuditSummary(List<AuditGroup> groups)
        {
            if (groups == null || groups.Count == 0) return "Không thấy lỗi nào.";
            // Two groups titled "Layer 0" with 3 items and "Trash" with 5 give "Layer 0 3; Trash
            // 5".
            return string.Join("; ", groups.Select(g => g.Title + " " + g.Count).ToArray());
        }

        private static bool HasXData(Entity e)
        {
            // Any XData at all counts; a read that throws is treated as having none, and the
            // buffer is disposed either way.
            try { using (ResultBuffer rb = e.XData) { return rb != null; } } catch { return false; }
        }

        private static double[] Mid(double[] b)
        {
            // Returns the centre of an [x0,y0,x1,y1] box.
            return b == null ? null : new[] { R((b[0] + b[2]) / 2), R((b[1] + b[3]) / 2) };
        }

        /// <summary>
        /// Snaps to a half-unit grid by doubling and rounding away from zero, keeping the doubled
        /// integer: 12.26 gives "25", 12.24 gives "24", 0.25 gives "1".
        /// </summary>
        private static string K(double v) { return Math.Round(v * 2, MidpointRounding.AwayFromZero).ToString(CI); }
        /// <summary>
        /// Z is ignored, so points differing only in elevation share a key.
        /// </summary>
        private static string P(Point3d p) { return K(p.X) + "," + K(p.Y); }

        // đường LWPOLYLINE chồng nhau: khóa = list (đỉnh+bulge mm-lưới + cờ đóng), lấy min giữa xuôi và ngược
        private static string PolyKey(Polyline pl)
        {
            var fwd = new List<string>(); var rev = new List<string>();
            int n = pl.NumberOfVertices;
            for (int i = 0; i < n; i++) fwd.Add(P(pl.GetPoint3dAt(i)) + ":" + K(pl.GetBulgeAt(i) * 1000));
            // Walking backwards, a vertex gets the negated bulge of the segment ending at it,
            // since reversing a segment flips its arc direction; on a closed polyline vertex 0
            // takes the closing segment's bulge.
            for (int i = n - 1; i >= 0; i--) rev.Add(P(pl.GetPoint3dAt(i)) + ":" + K(-pl.GetBulgeAt(i > 0 ? i - 1 : (pl.Closed ? n - 1 : 0)) * 1000));
            string a = (pl.Closed ? "c" : "o") + string.Join(";", fwd.ToArray()), b = (pl.Closed ? "c" : "o") + string.Join(";", rev.ToArray());
            // Keeping the ordinally smaller of the two strings gives a polyline and its reversed
            // copy one key.
            return string.CompareOrdinal(a, b) <= 0 ? a : b;
        }

        private static void Dup(Dictionary<string, List<string>> dup, Dictionary<string, double[]> at, string key, string h, double[] b)
        {
            // The first entity for a key fixes the reported location; later ones only add handles.
            List<string> l; if (!dup.TryGetValue(key, out l)) { dup[key] = l = new List<string>(); at[key] = b; }
            l.Add(h);
        }

        private static string Kind(Entity e)
        {
            string dx = e.GetRXClass().DxfName;
            // The DXF class name, such as LINE, is preferred, with the .NET type name used when it
            // is empty.
            return string.IsNullOrEmpty(dx) ? e.GetType().Name : dx;
        }

        // Số ACI nếu màu theo ACI, ngược lại tên màu hiển thị
        private static string ColorName(Entity e)
        {
            // A color read that throws yields "?".
            try { var c = e.Color; return c.IsByAci ? c.ColorIndex.ToString(CI) : c.ColorNameForDisplay; } catch { return "?"; }
        }

        private static string Short(string t)
        {
            // Strips MText codes such as \fArial;, braces and \P breaks, so
            // "{\fArial;Hello}\PWorld" becomes "Hello World" after whitespace is collapsed.
            t = System.Text.RegularExpressions.Regex.Replace(t ?? "", @"\\[A-Za-z][^;\\]*;|[{}]|\\P", " ").Replace("\r", " ").Replace("\n", " ").Trim();
            t = System.Text.RegularExpressions.Regex.Replace(t, @"\s+", " ");
            // Longer text is cut to 40 characters plus an ellipsis.
            return t.Length <= 40 ? t : t.Substring(0, 40) + "…";
        }
    }
}
