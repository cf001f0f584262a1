using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace TorvoLia
{
    // ==================================================================================================
    //  NHÃN TÁC NHÂN:  Tên AI gắn lên chỗ đang vẽ, trong bản vẽ — VẼ TRÊN MÀN HÌNH, KHÔNG GHI VÀO FILE DWG
    // --------------------------------------------------------------------------------------------------
    //  Cách vẽ: MText + một Solid tam giác, thêm vào TransientManager.CurrentTransientManager
    //  (DirectTopmost, contextId 128). Cỡ nhãn tính theo VIEWSIZE / SCREENSIZE.Y, tự vẽ lại khi phóng to/thu nhỏ.
    // ==================================================================================================
    internal static class AiLabels
    {
        internal static bool On;
        internal static int DelayMs = 150;
        private const int HideMs = 10000;               // quá bấy lâu không ai hỏi tiếp thì xoá
        private const int TickMs = 200;

        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        private static readonly byte[,] Pal =            // 10 màu
        {
            {255,107,107}, {255,169, 77}, {255,212, 59}, {105,219,124}, {77,171,247},
            {151,117,250}, {247,131,172}, { 56,217,169}, {169,227, 75}, {102,217,232}
        };

        private class Lab
        {
            public string Name;
            public int Pal;
            public readonly List<Entity> Ents = new List<Entity>();
            public Point3d At;
            public bool HasAt;
            public DateTime Last;
            public double Upp;                          // chiều cao mỗi pixel đã vẽ — để dò phóng to/thu nhỏ
            public bool Shown { get { return Ents.Count > 0; } }
        }
        private static readonly Dictionary<string, Lab> labs = new Dictionary<string, Lab>(StringComparer.OrdinalIgnoreCase);

        private static Timer timer;
        private static bool hooked;
        private static Document labDoc;                 // khi chuyển sang bản vẽ khác thì phải wipe, không thì rò

        // Kiểu chữ: ưu tiên TTF (arial/tahoma/segoe/calibri/verdana), rồi Standard; trừ điểm kiểu bị co/giãn.
        // Gặp TTF thì giữ nguyên tên; shx → bỏ dấu (Fold).
        private static ObjectId styleId; private static bool styleTtf; private static Database styleDb;
        internal static string Clean(string s)
        {
            if (s == null) return null;
            s = Regex.Replace(s, @"\s+", " ").Trim();
            if (s.Length == 0) return null;              // tên rỗng = không có tên, KHÔNG gắn nhãn rỗng
            // Names longer than 32 characters are cut to 32 after whitespace runs collapse to one
            // space.
            if (s.Length > 32) s = s.Substring(0, 32);
            return s;
        }
        // Nhãn của mỗi AI phải KHÔNG đổi màu qua các lượt gọi: FNV-1a, không dùng GetHashCode.
        private static readonly Dictionary<string, int> palOf = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static int PalFor(string name)
        {
            int hit;
            if (palOf.TryGetValue(name, out hit)) return hit;
            uint h = 0x811c9dc5u;                                // FNV-1a, 32-bit
            string n = name.ToLowerInvariant();
            // Hashing the lower-cased name matches the case-insensitive dictionaries, so "Bot" and
            // "bot" always get the same slot.
            for (int i = 0; i < n.Length; i++) { h ^= n[i]; h *= 0x01000193u; }
            int m = Pal.GetLength(0), want = (int)(h % (uint)m);
            // Màu chỉ là CÁCH NHẬN RA người làm — đừng để 2 tên vô tình trùng một màu.
            var taken = new HashSet<int>(palOf.Values);
            int pick = want;
            // When all ten colors are taken, pick stays at the hashed slot, so the eleventh name
            // shares a color. Before that, a collision moves to the next free slot: with slots 3
            // and 4 taken, a name hashing to 3 gets 5.
            for (int i = 0; i < m; i++) { int p = (want + i) % m; if (!taken.Contains(p)) { pick = p; break; } }
            palOf[name] = pick; return pick;
        }

        // ---------------------------------------------------------------- cấu hình

        internal static void SetOn(bool on, int delay)
        {
            On = on;
            // A negative delay leaves DelayMs unchanged. Other values are clamped to 0..500, so
            // 900 becomes 500.
            if (delay >= 0) DelayMs = Math.Max(0, Math.Min(500, delay));
            if (!on) Clear();
        }

        // ---------------------------------------------------------------- vẽ

        /// agent = tên tác nhân; gắn nhãn ở tâm các đối tượng vừa thêm (hoặc vừa sửa). Không truyền ⇒ bỏ qua.
        internal static void Show(string agent, Database db, IList<ObjectId> added, IList<ObjectId> modified)
        {
            if (!On || agent == null) return;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            // NHÃN chỉ gắn vào bản vẽ mà người dùng đang NHÌN THẤY.
            if (db != null && doc.Database != db) return;

            Hook();
            // Chuyển sang bản vẽ khác: bỏ mọi nhãn của bản vẽ cũ.
            if (labDoc != doc)
            {
                foreach (var l in labs.Values) Erase(l);
                labs.Clear();
                labDoc = doc;
            }

            Lab lab;
            if (!labs.TryGetValue(agent, out lab))
            {
                lab = new Lab { Name = agent, Pal = PalFor(agent) };
                labs[agent] = lab;
            }
            // Last is refreshed even when no position is found. A label that already has a point
            // stays alive for another ten seconds.
            lab.Last = DateTime.Now;

            Point3d at;
            // Added objects are tried first. Modified objects are used only when none of the added
            // ones gives extents.
            if (db != null && (Center(db, added, out at) || Center(db, modified, out at)))
            { lab.At = at; lab.HasAt = true; }
            // A label with no known point stays in labs without being drawn.
            if (!lab.HasAt) return;                         // không biết AI động vào đâu thì không bịa chỗ

            Draw(lab, Upp());
            Refresh();
            StartTimer();
        }

        /// Bỏ mọi nhãn đang hiện ngay và dừng timer.
        internal static void Clear()
        {
            // This is read before erasing, because Erase empties Ents and Shown would then be
            // false.
            bool any = labs.Values.Any(x => x.Shown);
            foreach (var l in labs.Values) Erase(l);
            labs.Clear();
            StopTimer();
            if (any) Refresh();
        }
        internal static int Visible { get { int n = 0; foreach (var l in labs.Values) if (l.Shown) n++; return n; } }

        internal static string State()
        {
            var sb = new StringBuilder(On ? "ON" : "OFF");
            sb.Append(" delay=").Append(DelayMs);
            foreach (var l in labs.Values)
                sb.Append(" | ").Append(l.Name)
                  .Append(" c").Append(l.Pal)
                  .Append(l.Shown ? " shown" : " hidden")
                  .Append(l.HasAt ? " at " + l.At.X.ToString("0", CI) + "," + l.At.Y.ToString("0", CI) : "")
                  .Append(" h=").Append((l.Upp * 24).ToString("0.###", CI));
            return sb.ToString();
        }

        // ------------------------------------------------------ vị trí nhãn

        /// Tâm bbox hợp của các entity (tối đa 5000) nằm trực tiếp trong một layout; bỏ hatch nếu còn nét khác.
        private static bool Center(Database db, IList<ObjectId> ids, out Point3d c)
        {
            c = Point3d.Origin;
            if (ids == null || ids.Count == 0) return false;
            Extents3d bbox = new Extents3d(), bbox2 = new Extents3d();     // có hatch · không hatch
            bool any = false, any2 = false;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                // Duplicates are removed before the 5000 cap, so the cap counts distinct ids.
                foreach (var id in ids.Distinct().Take(5000))
                {
                    if (!id.IsValid || id.IsErased) continue;
                    Entity e; try { e = tr.GetObject(id, OpenMode.ForRead) as Entity; } catch { continue; }
                    if (e == null) continue;
                    if (!InLayout(tr, e)) continue;
                    Extents3d ex;
                    if (!Ext(tr, e, out ex)) continue;
                    if (!any) bbox = ex; else bbox.AddExtents(ex);
                    any = true;                                            // hatch nằm trong bbox
                    if (!(e is Hatch)) { if (!any2) bbox2 = ex; else bbox2.AddExtents(ex); any2 = true; }
                }
            }
            if (!any) return false;
            // Đã có nét khác thì KHÔNG dùng bbox có hatch; chỉ dùng khi toàn bộ là hatch.
            Extents3d c2 = any2 ? bbox2 : bbox;
            c = new Point3d((c2.MinPoint.X + c2.MaxPoint.X) / 2.0,
                            (c2.MinPoint.Y + c2.MaxPoint.Y) / 2.0, 0);
            return true;
        }

        /// Entity có chủ là một layout (model hay paperspace), không phải định nghĩa khối.
        private static bool InLayout(Transaction tr, Entity e)
        {
            try { var o = tr.GetObject(e.OwnerId, OpenMode.ForRead) as BlockTableRecord; return o != null && o.IsLayout; }
            catch { return false; }
        }

        /// Hộp bao: BlockReference lấy bbox của định nghĩa khối rồi biến đổi 4 góc theo BlockTransform;
        /// còn lại (hoặc khi lỗi) dùng GeometricExtents.
        private static bool Ext(Transaction tr, Entity e, out Extents3d ex)
        {
            ex = new Extents3d();
            BlockReference br = e as BlockReference;
            if (br != null)
            {
                try
                {
                    var def = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                    bool any = false; Extents3d local = new Extents3d();
                    foreach (ObjectId id in def)
                    {
                        Entity s = tr.GetObject(id, OpenMode.ForRead) as Entity; if (s == null) continue;
                        // Attribute definitions and invisible entities in the definition are left
                        // out, so hidden or template geometry does not stretch the box.
                        if (!s.Visible || s is AttributeDefinition) continue;
                        try { Extents3d se = s.GeometricExtents; if (!any) local = se; else local.AddExtents(se); any = true; }
                        catch { }
                    }
                    if (any)
                    {
                        // All four corners use the Z of MinPoint. After BlockTransform, their box
                        // covers the rotated and scaled definition box. For a 90° turn, a 10×2
                        // definition becomes roughly 2×10.
                        Matrix3d mx = br.BlockTransform; var p = local.MinPoint; double z = p.Z;
                        var corners = new[] { local.MinPoint, new Point3d(local.MaxPoint.X, local.MinPoint.Y, z),
                                              new Point3d(local.MaxPoint.X, local.MaxPoint.Y, z), new Point3d(local.MinPoint.X, local.MaxPoint.Y, z) };
                        bool first = false;
                        foreach (var c in corners)
                        {
                            var w = c.TransformBy(mx);
                            if (!first) { ex = new Extents3d(w, w); first = true; } else ex.AddPoint(w);
                        }
                        return true;
                    }
                }
                catch { } // rớt vào nhánh chung
            }
            try { ex = e.GeometricExtents; return true; } catch { return false; }
        }

        /// Đơn vị bản vẽ trên mỗi pixel: VIEWSIZE / SCREENSIZE.Y.
        static double Upp()
        {
            try
            {
                double vs = Convert.ToDouble(Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("VIEWSIZE"), CI);
                object o = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("SCREENSIZE");
                double h = o is Point2d ? ((Point2d)o).Y : 800;
                // Example: VIEWSIZE 400 on an 800-pixel view gives 0.5 drawing units per pixel.
                // Heights under 100 pixels are raised to 100. A non-Point2d SCREENSIZE is treated
                // as 800, and any failure gives 1.
                return vs / Math.Max(100, h);
            }
            catch { return 1; }
        }

        // ------------------------------------------------------ kiểu chữ

        static void Style(Database db, out ObjectId id, out bool ttf)
        {
            // The cache is per database and is dropped if the style is erased. When no style
            // qualified, the cached id is Null, so the search runs again on every draw.
            if (styleDb == db && !styleId.IsNull && !styleId.IsErased) { id = styleId; ttf = styleTtf; return; }
            id = ObjectId.Null; ttf = false;
            int bestS = -1;
            try
            {
                using (var tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    var tst = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
                    foreach (ObjectId sid in tst)
                    {
                        var t = tr.GetObject(sid, OpenMode.ForRead) as TextStyleTableRecord;
                        // Shape files, vertical styles and slanted styles never qualify.
                        if (t == null || t.IsShapeFile || t.IsVertical || Math.Abs(t.ObliquingAngle) > 1e-6)
                            continue;
                        string fn = (t.FileName ?? "").ToLowerInvariant();
                        string tf = "";
                        try { var f = t.Font; tf = (f.TypeFace ?? "").ToLowerInvariant(); } catch { }
                        bool ttf2 = fn.EndsWith(".ttf") || fn.EndsWith(".ttc") || fn.EndsWith(".otf") || tf != "";
                        // Scores: TTF 2, a common face 3, "Standard" 1, other 0, and one point
                        // less when XScale differs from 1 by more than 0.05. Strict ">" keeps the
                        // first style on ties.
                        int s = ttf2 ? 2 : (string.Equals(t.Name, "Standard", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
                        if (ttf2 && Regex.IsMatch(fn + " " + tf, "arial|tahoma|segoe|calibri|verdana")) s = 3;
                        if (Math.Abs(t.XScale - 1.0) > 0.05) s -= 1;               // kiểu bị co/giãn
                        if (s > bestS) { bestS = s; id = sid; ttf = ttf2; }
                    }
                }
            }
            catch { }
            styleDb = db; styleId = id; styleTtf = ttf;
        }

        /// Bỏ dấu tiếng Việt (đ/Đ → d/D) cho kiểu chữ shx.
        internal static string Fold(string s)
        {
            // 'đ' and 'Đ' are replaced by hand because FormD does not split them into a base
            // letter plus a mark. The other accents become NonSpacingMark characters, which the
            // loop drops.
            string t = s.Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (var ch in t)
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(ch);
            // FormC recomposes what is left, so the returned string has no separated marks.
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// Vẽ nhãn (MText có nền màu + tam giác chỉ vào điểm) với s = đơn vị bản vẽ mỗi pixel.
        private static void Draw(Lab l, double s)
        {
            // Ents must be emptied first. Otherwise the old transients stay on screen with no
            // reference left to erase them.
            Erase(l);                                       // không vẽ lần thứ hai chồng lên lần trước
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            Database db = doc.Database;

            ObjectId sid; bool ttf;
            Style(db, out sid, out ttf);
            string disp = ttf ? l.Name : Fold(l.Name);      // TTF: giữ nguyên; shx: bỏ dấu

            Color col = Color.FromRgb(Pal[l.Pal, 0], Pal[l.Pal, 1], Pal[l.Pal, 2]);
            Color dark = Color.FromRgb(24, 24, 24);         // chữ tối trên nền màu

            // These sizes are in screen pixels times s. With s = 0.5, the text is 6 units high and
            // sits 7 units right of and above the point.
            double h = 12 * s, pad = 6 * s, gap = 14 * s, tri = 9 * s;
            Point3d a = new Point3d(l.At.X, l.At.Y, 0);
            double x0 = a.X + gap, y0 = a.Y + gap;

            var mt = new MText();
            // Backslash is escaped first. Otherwise the backslashes added before the braces would
            // be doubled again. Unescaped braces and backslashes would be read as MText format
            // codes.
            mt.Contents = disp.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}");
            mt.TextHeight = h;
            if (!sid.IsNull) mt.TextStyleId = sid;
            mt.Attachment = AttachmentPoint.BottomLeft;
            mt.Location = new Point3d(x0 + pad, y0 + pad, 0);
            mt.BackgroundFill = true;
            mt.UseBackgroundColor = false;                  // false → dùng BackgroundFillColor
            mt.BackgroundFillColor = col;
            mt.BackgroundScaleFactor = 2;
            mt.Color = dark;

            // Tam giác chỉ vào điểm, cùng màu với nền nhãn
            var tri_ = new Solid(a, new Point3d(x0, y0 + tri, 0), new Point3d(x0 + tri, y0, 0), new Point3d(x0 + tri, y0, 0));
            tri_.Color = col;

            foreach (var e in new Entity[] { tri_, mt })
            {
                try { e.LineWeight = LineWeight.LineWeight000; }
                catch { }
            }

            const int CTX = 128;
            var tm = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;
            var v = new IntegerCollection();
            tm.AddTransient((Drawable)tri_, TransientDrawingMode.DirectTopmost, CTX, v);
            l.Ents.Add(tri_);
            tm.AddTransient((Drawable)mt, TransientDrawingMode.DirectTopmost, CTX, v);
            l.Ents.Add(mt);
            // The drawn scale is recorded so Tick can compare the next zoom against it.
            l.Upp = s;
        }

        private static void Erase(Lab l)
        {
            if (l.Ents.Count == 0) return;
            var tm = Autodesk.AutoCAD.GraphicsInterface.TransientManager.CurrentTransientManager;
            var v = new IntegerCollection();
            foreach (var e in l.Ents)
            {
                try { tm.EraseTransient((Drawable)e, v); } catch { }
                try { e.Dispose(); } catch { }
            }
            l.Ents.Clear();
        }

        private static void Refresh()
        {
            try { var d = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                  if (d != null) d.Editor.UpdateScreen(); } catch { }
        }

        // --------------------------------------------------------- vòng đời & phóng to/thu nhỏ

        private static void StartTimer()
        {
            // The handler is attached only when the timer is created, so Tick never runs twice per
            // interval.
            if (timer == null) { timer = new Timer { Interval = TickMs }; timer.Tick += Tick; }
            if (!timer.Enabled) timer.Start();
        }
        private static void StopTimer() { if (timer != null && timer.Enabled) timer.Stop(); }

        private static void Tick(object sender, EventArgs e)
        {
            try
            {
                // The timer stops itself once nothing is shown. The next Show or reactivation
                // starts it again.
                if (!labs.Values.Any(x => x.Shown)) { StopTimer(); return; }

                // Bản vẽ đang mở không phải bản vẽ có nhãn thì không làm gì.
                if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument != labDoc) return;

                var now = DateTime.Now;
                bool any = false; double u = Upp();
                foreach (var l in labs.Values)
                {
                    if (!l.Shown) continue;
                    // Expiry is checked before rescaling, so an expired label is erased rather
                    // than redrawn.
                    if ((now - l.Last).TotalMilliseconds > HideMs)
                    {
                        // Quá hạn không ai hỏi tiếp thì xoá, KHÔNG treo mãi.
                        Erase(l); any = true;
                    }
                    else if (Math.Abs(u - l.Upp) > l.Upp * 0.02)         // tỷ lệ màn hình đổi ≥2%
                    {
                        Draw(l, u); any = true;                         // vẽ lại ở tỷ lệ mới
                    }
                }
                if (any) Refresh();
            }
            catch (Exception ex) { RibbonUi.Log("AiLabels.Tick: " + ex.Message); }
        }

        private static void Hook()
        {
            // The handlers are attached once for the life of the process and never removed.
            if (hooked) return; hooked = true;
            var dm = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;

            // Rời bản vẽ có nhãn: gỡ nhãn khỏi màn hình (vẫn giữ danh sách).
            dm.DocumentToBeDeactivated += (s, e) =>
            {
                try
                {
                    // Only the drawing objects are erased. labs is kept, so DocumentActivated can
                    // redraw labels still within HideMs.
                    if (e.Document == labDoc)
                    {
                        bool any = labs.Values.Any(x => x.Shown);
                        foreach (var l in labs.Values) Erase(l);
                        if (any) Refresh();
                    }
                }
                catch { }
            };
            // Quay lại bản vẽ: vẽ lại những nhãn còn trong hạn.
            dm.DocumentActivated += (s, e) =>
            {
                try
                {
                    if (!On || e.Document == null || e.Document != labDoc) return;
                    var now = DateTime.Now; double u = Upp(); bool any = false;
                    foreach (var l in labs.Values)
                        if (l.HasAt && !l.Shown && (now - l.Last).TotalMilliseconds <= HideMs) { Draw(l, u); any = true; }
                    if (any) { Refresh(); StartTimer(); }
                }
                catch { }
            };
            // Đóng bản vẽ có nhãn: bỏ hết nhãn.
            dm.DocumentToBeDestroyed += (s, e) =>
            {
                try
                {
                    // Closing the labelled drawing forgets every label, so later Shows start from
                    // an empty list.
                    if (e.Document == labDoc)
                    {
                        foreach (var l in labs.Values) Erase(l);
                        labs.Clear();
                        labDoc = null;
                    }
                }
                catch { }
            };
        }
    }
}
