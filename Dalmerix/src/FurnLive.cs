/*
 * Tracks the state of a live panel that steps through furniture layouts for one room. Begin stores
 * the database, room and kind and can open FurnView. Show records the displayed layout, builds a
 * name-based change summary against the previous one, rebuilds the table rows and a 2D preview
 * Picture, then raises Changed; End clears everything. Locks set through SetLock or LockKey filter
 * layouts in Match, and Rebuild builds the next candidate list from a pool plus wall-moved
 * Variants that pass Ok. All state is static and shared, so Begin must come before Show and End
 * resets it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace TorvoLia
{
    // ═══════════════════════════════════════════════════════════════
    //  FurnLive — bảng theo dõi phương án xếp nội thất
    // ═══════════════════════════════════════════════════════════════
    public static class FurnLive
    {
        /// <summary>
        /// Gates Show, SetLock, LockKey's callers, ColorOf and Send; Begin sets it and End clears
        /// it.
        /// </summary>
        public static bool Active;
        /// <summary>
        /// True when Begin was asked to open the panel; Send posts commands only when both this and
        /// Active are set.
        /// </summary>
        public static bool Ui;
        /// <summary>
        /// Room kind given to Begin; it picks the title, and Rebuild generates wall-move variants
        /// only for "PN" or "KHACH".
        /// </summary>
        public static string Kind = "";
        public static string Title = "";
        public static string Desc = "";
        /// <summary>
        /// Counter text such as "Phương án 3/7", followed by a lock note in parentheses; SetLock
        /// rebuilds it from the part before the first '('.
        /// </summary>
        public static string Info = "";
        /// <summary>
        /// Name-based summary of what differs from the previously shown layout; empty for the first
        /// layout of a session.
        /// </summary>
        public static string Change = "";
        /// <summary>
        /// Preview built by MakePicture for the current layout; null when drawing threw or after
        /// End.
        /// </summary>
        public static Picture Draw;
        /// <summary>
        /// Raised by Fire after each state change; an exception from a handler is logged instead of
        /// reaching the caller, but handlers after the throwing one in the invocation list do not
        /// run.
        /// </summary>
        public static event Action Changed;
        public static Furnish.Layout Current { get { return cur; } }
        /// <summary>
        /// Copies the delegate to a local first so an unsubscribe between the null check and the
        /// call cannot leave it null.
        /// </summary>
        static void Fire() { var a = Changed; if (a != null) { try { a(); } catch (Exception ex) { RibbonUi.Log("FurnLive: " + ex.Message); } } }

        /// <summary>
        /// One table line per group of items that share the same Sig.
        /// </summary>
        public class Row
        {
            /// <summary>
            /// Id is the group's Sig, Key the spec key, Label from Label() and Size from
            /// SizeText().
            /// </summary>
            public string Id, Key, Label, Size;
            public int Count;
            /// <summary>
            /// Model is true when any lock exists for the group; Pos is true when that lock also
            /// holds position.
            /// </summary>
            public bool Model, Pos;
        }
        /// <summary>
        /// BuildRows assigns a new list here rather than editing this one.
        /// </summary>
        public static List<Row> Rows = new List<Row>();

        // ===== Hình vẽ xem trước =====
        public class Shape
        {
            /// <summary>
            /// The item's Sig, so the view can match shapes to Rows and Selected.
            /// </summary>
            public string Id;
            /// <summary>
            /// The four corners of the item's box in drawing coordinates, in perimeter order.
            /// </summary>
            public PointF[] Box;
            /// <summary>
            /// Block outline polylines moved to the item's placement, or the closed box when no
            /// outline could be drawn.
            /// </summary>
            public List<PointF[]> Lines = new List<PointF[]>();
        }
        public class Picture
        {
            /// <summary>
            /// Covers the walls and item boxes, with width and height of at least 1.
            /// </summary>
            public RectangleF Bounds;
            /// <summary>
            /// Walls holds the room polygon; Doors holds threshold and swing-arc point lists;
            /// Windows and Open hold two-point segments along the walls.
            /// </summary>
            public List<PointF[]> Walls = new List<PointF[]>(), Doors = new List<PointF[]>(), Windows = new List<PointF[]>(), Open = new List<PointF[]>();
            public List<Shape> Items = new List<Shape>();
        }
        /// <summary>
        /// Compares specs by object identity, so two Spec objects with equal fields get separate
        /// cache entries and Spec's own Equals is not used.
        /// </summary>
        private class RefEq : IEqualityComparer<Furnish.Spec>        // so theo tham chiếu
        {
            public bool Equals(Furnish.Spec a, Furnish.Spec b) { return ReferenceEquals(a, b); }
            /// <summary>
            /// Identity hash, which agrees with the ReferenceEquals test above.
            /// </summary>
            public int GetHashCode(Furnish.Spec s) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(s); }
        }
        /// <summary>
        /// Outline cache keyed by Spec object; only End clears it.
        /// </summary>
        static readonly Dictionary<Furnish.Spec, List<PointF[]>> outlines = new Dictionary<Furnish.Spec, List<PointF[]>>(new RefEq());

        // Khóa: chỉ nhận phương án còn các món này (Pos: đúng cả vị trí)
        public class Lock
        {
            /// <summary>
            /// Id is the Sig of the locked group; Key is its spec key.
            /// </summary>
            public string Id, Key;
            /// <summary>
            /// Number of items in the group when it was locked; Match enforces it only when it is
            /// above 1.
            /// </summary>
            public int Count;
            public bool Pos;
            /// <summary>
            /// Side is stored as a double so all three values fit in one array; Match and ColorOf
            /// read only indexes 1 and 2.
            /// </summary>
            public List<double[]> At = new List<double[]>();     // (side, cu, cv) lúc khóa
        }
        public static readonly List<Lock> Locks = new List<Lock>();        // còn hiệu lực
        /// <summary>
        /// Set by lock changes and cleared by Rebuild; while set, Show adds a prompt to Info.
        /// </summary>
        public static bool Dirty;                                // số phương án có thể đã đổi

        // Phương án đang hiện và phương án trước
        static Furnish.Layout cur, prev;
        /// <summary>
        /// Used by MakePicture and Variants; Variants returns nothing while it is null.
        /// </summary>
        static Furnish.Room room;
        /// <summary>
        /// Database used by Furnish.Ensure and by Outline to open block definitions.
        /// </summary>
        static Autodesk.AutoCAD.DatabaseServices.Database db;
        // (key, tên thể loại)
        static readonly string[][] Names = new string[][]
        {
            new[]{"GIUONG_DOI","Giường đôi"}, new[]{"GIUONG_DON","Giường đơn"}, new[]{"GIUONGDON","Giường đơn"},
            new[]{"TAB","Tab đầu giường"}, new[]{"TUAO","Tủ áo"}, new[]{"BANHOC","Bàn học"}, new[]{"GHE_HOC","Ghế học"},
            new[]{"SEN","Cabin tắm"}, new[]{"KHUTAM","Khu tắm sen"}, new[]{"VACHTAM","Vách tắm kính"}, new[]{"VACHLUA","Vách tắm lùa"},
            new[]{"TUBEPTREN","Tủ bếp trên"}, new[]{"TUBEP","Tủ bếp dưới"},
            new[]{"KETV","Kệ tivi"}, new[]{"VACHTV","Vách tivi"},
            new[]{"BON_CAU","Bồn cầu"}, new[]{"LAVABO","Lavabo"}, new[]{"BON_TAM","Bồn tắm"},
            new[]{"GHE_AN","Ghế ăn"}, new[]{"GHEAN","Ghế ăn"}, new[]{"BAN_AN","Bàn ăn"}, new[]{"BANAN","Bàn ăn"},
            new[]{"TU_LANH","Tủ lạnh"}, new[]{"BEP","Bếp nấu"}, new[]{"CHAU_RUA","Chậu rửa"},
            new[]{"SOFA_L","Sofa góc L"}, new[]{"SOFA_U","Sofa chữ U"}, new[]{"SOFA","Sofa"}, new[]{"GHE_DON","Ghế đơn"},
            new[]{"DON","Ghế đôn"}, new[]{"BAN_GOC","Bàn góc"}, new[]{"TU_TB","Tủ trưng bày"}, new[]{"CONSOLE","Bàn console"},
            new[]{"BAN_TRA","Bàn trà"}, new[]{"TV","Tivi"},
        };

        // Món được đặt dưới cửa sổ
        // (bàn học, ghế, tab, sofa đặt dưới cửa sổ)
        static readonly string[] UnderWindowOk = new[] { "BANHOC", "GHE_HOC", "TAB", "SOFA", "BAN_TRA", "GHE_DON", "DON", "BAN_GOC" };

        /// <summary>
        /// Uses the Names entry when the key matches exactly; otherwise takes Name (or Key when
        /// Name is null) cut before " [", so "Tủ X [120]" gives "Tủ X". When " [" is at index 0 the
        /// whole name is kept, because the cut needs i &gt; 0.
        /// </summary>
        public static string Label(Furnish.Spec s)
        {
            var n = Names.FirstOrDefault(k => k[0] == s.Key);
            if (n != null) return n[1];
            var nm = s.Name ?? s.Key;
            int i = nm.IndexOf(" [");
            return i > 0 ? nm.Substring(0, i) : nm;
        }

        // ===== Vòng đời =====
        public static void Begin(Autodesk.AutoCAD.DatabaseServices.Database d, string kind, Furnish.Room r, bool ui)
        {
            // Resets the per-session fields, but Rows, Options, Draw, Desc and Info keep the
            // previous session's values until Show or End replaces them.
            db = d; room = r; Kind = kind; Ui = ui;
            cur = null; prev = null; Change = "";
            Locks.Clear(); Dirty = false; Selected = null;
            Active = true;
            // Room extents are divided by 1000 and rounded to one decimal in the vi-VN format; for
            // example, U1-U0 = 3460 gives 34.6, rounded to 35, giving "3,5". Kinds other than the
            // four listed get the bedroom title.
            Title = (kind == "WC" ? "VỆ SINH" : kind == "BEP" ? "BẾP" : kind == "KHACH" ? "PHÒNG KHÁCH" : kind == "AN" ? "PHÒNG ĂN" : "PHÒNG NGỦ")
                + " " + (Math.Round((r.U1 - r.U0) / 100.0) / 10).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("vi-VN"))
                + " × " + (Math.Round((r.V1 - r.V0) / 100.0) / 10).ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("vi-VN")) + " m";
            // A failure to open the panel is only logged; the session stays active.
            if (ui) { try { FurnView.Open(); } catch (Exception ex) { RibbonUi.Log("FurnLive open: " + ex.Message); } }
        }
        /// <summary>
        /// Clears all session state, including the outline cache, then fires so the view can
        /// refresh or close.
        /// </summary>
        public static void End()
        {
            Active = false; cur = null; room = null; db = null;
            Locks.Clear(); Rows.Clear(); Options.Clear(); Draw = null;
            Dirty = false; Selected = null; Desc = ""; Info = ""; Change = "";
            prev = null; outlines.Clear();
            Fire();
        }
        /// <summary>
        /// Caller-supplied label pairs; Show replaces the list and turns null into an empty list.
        /// </summary>
        public static System.Collections.Generic.List<Tuple<string, string>> Options = new System.Collections.Generic.List<Tuple<string, string>>();

        /// <summary>
        /// idx is zero-based and is shown as idx+1 out of n; the call does nothing outside a
        /// session.
        /// </summary>
        public static void Show(Furnish.Layout l, int idx, int n, System.Collections.Generic.List<Tuple<string, string>> opts)
        {
            if (!Active) return;
            // Ghi lại phương án trước để so sánh
            if (cur != null && !object.ReferenceEquals(cur, l)) { prev = cur; Change = Diff(prev, l); }
            else if (cur == null) Change = "";
            cur = l;
            Options = opts ?? new System.Collections.Generic.List<Tuple<string, string>>();
            // The wording changes when locks exist; for example, idx 2, n 7, two locks and Dirty
            // set give "Cách đặt 3/7 (giữ 2 món đã khóa — bấm Tiếp)".
            Desc = l.Desc ?? ""; Info = (Locks.Count > 0 ? "Cách đặt " : "Phương án ") + (idx + 1) + "/" + n
                + (Locks.Count > 0 ? " (giữ " + Locks.Count + " món đã khóa" + (Dirty ? " — bấm Tiếp" : "") + ")" : "");
            BuildRows();
            // A drawing failure leaves Draw null and does not stop the Fire below.
            try { Draw = MakePicture(l); }
            catch (Exception ex) { Draw = null; RibbonUi.Log("FurnLive draw: " + ex.Message); }
            Fire();
        }

        // So hai phương án theo TÊN — không liệt kê toạ độ
        static string Diff(Furnish.Layout a, Furnish.Layout b)
        {
            // Groups both layouts by Sig. For each new group with no matching Sig it reports "đổi
            // mẫu" when the old layout has the same Key, and "thêm" otherwise. A matching Sig
            // whose count differs, or whose items include one with no old item within 30 on both
            // Cu and Cv, is reported "dời".
            var A = Groups(a); var B = Groups(b);
            var o = new List<string>();
            Func<List<Furnish.Pl>, string> nm = g => LowerFirst(Label(g[0].S));
            foreach (var g in B)
            {
                var h = A.FirstOrDefault(x => Sig(x[0].S) == Sig(g[0].S));
                if (h == null)
                {
                    var same = A.FirstOrDefault(x => x[0].S.Key == g[0].S.Key);
                    o.Add((same != null ? "đổi mẫu " : "thêm ") + nm(g));
                }
                else if (g.Count != h.Count || !g.All(p => h.Any(q => Math.Abs(q.Box.Cu - p.Box.Cu) < 30 && Math.Abs(q.Box.Cv - p.Box.Cv) < 30)))
                    o.Add("dời " + nm(g));
            }
            // Removal is checked by Key, so a group replaced by another model of the same key
            // gives only "đổi mẫu", not "bỏ" as well.
            foreach (var g in A)
                if (!B.Any(x => x[0].S.Key == g[0].S.Key)) o.Add("bỏ " + nm(g));
            // Món phụ đổi theo món chủ thì không nêu riêng
            var both = B.Concat(A).ToList();
            // Keeps the unfiltered message list, so the filter below checks against every message,
            // not only the ones it keeps.
            var found = o;
            o = o.Where(x =>
            {
                // Finds a message's group from its label suffix; for example, "dời tab đầu giường"
                // finds the TAB group.
                var f = both.FirstOrDefault(y => x.EndsWith(" " + nm(y)));
                if (f == null) return true;
                var an = AnchorOf(f[0].S.Key);
                if (an == null) return true;
                // Drops an accessory's message when any message names a group whose key starts
                // with one of its anchor prefixes; for example, "dời tab đầu giường" is hidden
                // when "dời giường đôi" is present.
                return !found.Any(z => both.Any(y => an.Any(k => y[0].S.Key.StartsWith(k, StringComparison.Ordinal)) && z.EndsWith(" " + nm(y))));
            }).ToList();
            // Distinct removes repeats when different Sigs share a label, such as two single beds;
            // the result is empty when nothing changed.
            return o.Count != 0 ? string.Join(", ", o.Distinct()) : "";
        }

        static string LowerFirst(string s)
        {
            // Lowercases only the first character, using vi-VN rules.
            return string.IsNullOrEmpty(s) ? s : char.ToLower(s[0], System.Globalization.CultureInfo.GetCultureInfo("vi-VN")) + s.Substring(1);
        }
        /// <summary>
        /// Uses Id when present, otherwise "Key:Name"; a null spec gives "".
        /// </summary>
        public static string Sig(Furnish.Spec s) { return s == null ? "" : (s.Id ?? (s.Key + ":" + s.Name)); }

        // Nhóm món cùng Sig để đếm và so
        static List<List<Furnish.Pl>> Groups(Furnish.Layout l)
        {
            // Keeps groups in first-seen order, and every inner list has at least one item, so
            // callers can read g[0] safely; items with a null S are skipped.
            var rows = new List<List<Furnish.Pl>>();
            foreach (var i in l.Items.Where(x => x.S !=null))
            {
                var e = rows.FirstOrDefault(x => Sig(x[0].S) == Sig(i.S));
                if (e != null) e.Add(i); else rows.Add(new List<Furnish.Pl> { i });
            }
            return rows;
        }

        // Dòng bảng: mỗi nhóm món một dòng, kèm trạng thái khóa
        static void BuildRows()
        {
            var rows = new List<Row>();
            if (cur != null)
            {
                foreach (var g in Groups(cur))
                {
                    var s = g[0].S;
                    // The lock is found by the group's Sig, so a lock only marks a row while the
                    // same Sig is present.
                    var k = Locks.FirstOrDefault(x => x.Id == Sig(s));
                    rows.Add(new Row { Id = Sig(s), Key = s.Key, Label = Label(s), Size = SizeText(s), Count = g.Count, Model = k != null, Pos = k != null && k.Pos });
                }
            }
            Rows = rows;
        }

        // Kích thước danh nghĩa: lấy từ Id "P:...:RxS" nếu có, không thì làm tròn 10
        static double[] Nominal(Furnish.Spec s)
        {
            // For example, Id "P:abc:1200x600" gives {1200, 600}. Otherwise W and D are rounded to
            // the nearest 10 with banker's rounding, so 1194 gives 1190 and 1195 gives 1200.
            if (s.Id != null && s.Id.StartsWith("P:"))
            {
                var mt = System.Text.RegularExpressions.Regex.Match(s.Id, ":(\\d+)x(\\d+)$");
                if (mt.Success)
                    return new[] { double.Parse(mt.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), double.Parse(mt.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) };
            }
            return new[] { Math.Round(s.W / 10.0) * 10, Math.Round(s.D / 10.0) * 10 };
        }
        static string SizeText(Furnish.Spec s)
        {
            // Beds show the mattress size from BedSize instead of their nominal size.
            if (s.Key.StartsWith("GIUONG", StringComparison.Ordinal)) return "nệm " + Furnish.Mm(Furnish.BedSize(s));
            var n = Nominal(s);
            return Furnish.Mm(n[0]) + "×" + Furnish.Mm(n[1]);
        }

        /// <summary>
        /// Removes any lock on id first, so calling with model and pos both false unlocks it. A new
        /// lock is added only when the group exists in cur. In every case it marks Dirty, rebuilds
        /// rows and Info, fires, and sends "Capnhat" to the drawing.
        /// </summary>
        public static void SetLock(string id, bool model, bool pos)
        {
            if (!Active || cur == null) return;
            Locks.RemoveAll(x => x.Id == id);
            var g = Groups(cur).FirstOrDefault(x => Sig(x[0].S) == id);
            if (g != null && (model || pos))
            {
                Locks.Add(new Lock
                {
                    Id = id, Key = g[0].S.Key, Count = g.Count, Pos = pos,
                    At = g.Select(p => new[] { p.Side + 0.0, p.Box.Cu, p.Box.Cv }).ToList()
                });
            }
            Dirty = true;
            BuildRows();
            // Keeps the text before the first '('; for example, "Phương án 3/7 (giữ 1 …)" becomes
            // "Phương án 3/7".
            var baseInfo = Info.Split('(')[0].TrimEnd();
            Info = baseInfo + (Locks.Count > 0 ? " (giữ " + Locks.Count + " món đã khóa — bấm Tiếp)" : "");
            Fire();
            Send("Capnhat");
        }
        /// <summary>
        /// Unlike SetLock, this leaves Info as it is and sends no command.
        /// </summary>
        public static void ClearLocks() { Locks.Clear(); Dirty = true; BuildRows(); Fire(); }

        /// <summary>
        /// Locks the first group whose Key starts with the given prefix, replacing any lock on the
        /// same Sig. It makes l current but does not rebuild rows or fire, and returns false when
        /// no group matches.
        /// </summary>
        public static bool LockKey(Furnish.Layout l, string key, bool pos)
        {
            cur = l;
            var g = Groups(l).FirstOrDefault(x => x[0].S.Key.StartsWith(key, StringComparison.Ordinal));
            if (g == null) return false;
            Locks.RemoveAll(x => x.Id == Sig(g[0].S));
            Locks.Add(new Lock
            {
                Id = Sig(g[0].S), Key = g[0].S.Key, Count = g.Count, Pos = pos,
                At = g.Select(p => new[] { p.Side + 0.0, p.Box.Cu, p.Box.Cv }).ToList()
            });
            Dirty = true;
            return true;
        }

        // Tô dòng đang chọn (bấm lại thì bỏ chọn)
        public static string Selected;
        /// <summary>
        /// Clicking the selected row again clears the selection.
        /// </summary>
        public static void Select(string id) { Selected = (Selected == id ? null : id); Fire(); }

        /// <summary>
        /// Checks every lock against the layout's items that have the same Sig. A position lock
        /// needs, for each recorded spot, some item within 30 on both Cu and Cv; Side is not
        /// compared. A model-only lock needs at least one item, and the exact count when the locked
        /// count was above 1. With no locks the result is true.
        /// </summary>
        public static bool Match(Furnish.Layout l)
        {
            foreach (var k in Locks)
            {
                var its = l.Items.Where(p => p.S != null && Sig(p.S) == k.Id).ToList();
                if (k.Pos)
                {   // đúng loại lẫn vị trí (lệch dưới 30)
                    if (!k.At.All(a => its.Any(p => Math.Abs(p.Box.Cu - a[1]) < 30 && Math.Abs(p.Box.Cv - a[2]) < 30))) return false;
                }
                else if (its.Count == 0 || (k.Count > 1 && its.Count != k.Count)) return false;
            }
            return true;
        }

        // Màu theo khóa: 4 = thường, 3 = giữ mẫu, 30 = giữ cả vị trí
        public static int ColorOf(Furnish.Pl p)
        {
            if (!Active || p == null || p.S == null) return 4;
            var k = Locks.FirstOrDefault(x => x.Id == Sig(p.S));
            if (k == null) return 4;
            // A position lock whose item has moved 30 or more from every recorded spot is coloured
            // as a model-only lock.
            if (!k.Pos || !k.At.Any(a => Math.Abs(p.Box.Cu - a[1]) < 30 && Math.Abs(p.Box.Cv - a[2]) < 30)) return 3;
            return 30;
        }

        // Khóa phương án để bỏ trùng
        public static string Key(Furnish.Layout l)
        {
            // Each item becomes Sig, Side and centre rounded to a 50-unit grid, and the parts are
            // sorted so item order does not matter. For example, Cu 1224 maps to 24 and Cu 1226
            // maps to 25, so these two count as different layouts. Rebuild uses this key to drop
            // duplicates.
            return string.Join(";", l.Items.Where(i => i.S != null).Select(i => Sig(i.S) + "@" + i.Side + ":" + Math.Round(i.Box.Cu / 50) + "," + Math.Round(i.Box.Cv / 50)).OrderBy(x => x, StringComparer.Ordinal));
        }
        // Chữ ký theo loại và vị trí
        public static string PosSig(Furnish.Layout l)
        {
            // Uses Key instead of Sig and rounds the centre to whole units. The parts stay in list
            // order, so unlike Key() the result depends on item order.
            return string.Join(";", l.Items.Where(i => i.S != null).Select(i => i.S.Key + "@" + i.Side + ":" + Math.Round(i.Box.Cu) + "," + Math.Round(i.Box.Cv)));
        }

        // Hai món ngồi chung là một BỘ (tab đôi, bàn/ghế) — dời cả hai chứ không tách
        static string[] AnchorOf(string key)
        {
            // Returns prefixes that callers match with StartsWith; null means the item is a
            // primary rather than an accessory.
            if (key.StartsWith("TAB", StringComparison.Ordinal)) return new[] { "GIUONG" };
            if (key.StartsWith("GHE_HOC", StringComparison.Ordinal)) return new[] { "BANHOC" };
            if (key == "TV") return new[] { "KETV", "VACHTV" };
            if (key.StartsWith("BAN_TRA", StringComparison.Ordinal) || key.StartsWith("GHE_DON", StringComparison.Ordinal) || key == "DON" || key.StartsWith("BAN_GOC", StringComparison.Ordinal)) return new[] { "SOFA" };
            return null;
        }
        /// <summary>
        /// Six numbers per wall: the corner origin, the unit axis along the wall, and the unit
        /// depth axis pointing into the room. Each side is the previous one turned 90°; side 1
        /// starts at (U1,V0), runs along +v and has depth toward -u.
        /// </summary>
        static double[] Frame(Furnish.Room r, int s)   // {gốc u,v, trục along (u,v), trục depth (u,v)}
        {
            switch (s)
            {
                case 0: return new[] { r.U0, r.V0, 1.0, 0.0, 0.0, 1.0 };
                case 1: return new[] { r.U1, r.V0, 0.0, 1.0, -1.0, 0.0 };
                case 2: return new[] { r.U1, r.V1, -1.0, 0.0, 0.0, -1.0 };
                default: return new[] { r.U0, r.V1, 0.0, -1.0, 1.0, 0.0 };
            }
        }
        // Tổ hợp toạ độ cục bộ <-> thế giới
        static double[] Local(double[] f, double u, double v)
        {
            // Takes dot products with the two unit axes, which inverts World. For example, in the
            // side 1 frame the point (U1-200, V0+500) gives along 500 and depth 200.
            double dx = u - f[0], dy = v - f[1];
            return new[] { dx * f[2] + dy * f[3], dx * f[4] + dy * f[5] };
        }
        static double[] World(double[] f, double a, double b)
        {
            // Origin plus a along the wall axis plus b along the depth axis.
            return new[] { f[0] + a * f[2] + b * f[4], f[1] + a * f[3] + b * f[5] };
        }
        // Dời khung `box` theo chiều dài tường, giữ nguyên chiều sâu và hướng
        static Furnish.R2 Move(Furnish.R2 box, double[] f0, double[] f1, double da)
        {
            // Maps both corners into f0's local frame, shifts them by da along the wall and places
            // them in f1, so the item keeps its depth from the wall and its facing relative to
            // that wall.
            var pts = new[] { new[] { box.U0, box.V0 }, new[] { box.U1, box.V1 } }.Select(p => { var Pv=Local(f0, p[0], p[1]); return World(f1, Pv[0] + da, Pv[1]); }).ToList();
            return new Furnish.R2(pts[0][0], pts[0][1], pts[1][0], pts[1][1]);
        }

        // Chỗ phía trước món (tới mép phòng) — tủ áo cần đủ chỗ mở/đứng
        static double FrontNeed(string key)
        {
            // The clear depth needed in front of an item; 0 makes Ok skip the front check.
            if (key.StartsWith("GIUONG", StringComparison.Ordinal) || key == "TUAO" || key == "KETV" || key == "VACHTV") return 600;
            if (key == "TU_TB" || key == "CONSOLE") return 700;
            if (key == "TAB" || key == "TV" || key.StartsWith("BANHOC", StringComparison.Ordinal) || key.StartsWith("GHE", StringComparison.Ordinal)) return 0;
            return 500;
        }

        // Danh sách phương án: phương án hiện tại, các phương án còn giữ được món đã khóa,
        // rồi các cách dời món (phòng ngủ/phòng khách)
        public static System.Collections.Generic.List<Furnish.Layout> Rebuild(Furnish.Layout current, Func<System.Collections.Generic.List<Furnish.Layout>> pool, Func<Furnish.Layout, bool> keep)
        {
            // current is always first, and pool is called once. With no locks it returns every
            // pool layout in the given order, with duplicates dropped by Key and no limit.
            Dirty = false;
            var outl = new List<Furnish.Layout> { current };
            var seen = new HashSet<string> { Key(current) };
            var all = pool();
            if (Locks.Count == 0)
            {
                foreach (var x in all)
                    if (seen.Add(Key(x))) outl.Add(x);
                return outl;
            }

            // 1) Phương án có sẵn còn giữ được món đã khóa
            foreach (var x in all.Where(x => keep(x) && Match(x)).OrderByDescending(x => x.Score))
                if (seen.Add(Key(x))) outl.Add(x);

            // 2) Dời từng món còn lại, món bị khóa vẫn ở đó
            if (Kind == "PN" || Kind == "KHACH")
            {
                // Variants start from current, so locked items stay where they are unless a
                // variant moves them.
                foreach (var x in Variants(current))
                    if (Match(x) && seen.Add(Key(x))) outl.Add(x);
            }
            // The cap of 60 includes current.
            return outl.Take(60).ToList();
        }

        // Cách đặt khác: dời từng món (kèm món phụ) tới chỗ trống trên các tường
        static System.Collections.Generic.List<Furnish.Layout> Variants(Furnish.Layout cl)
        {
            var outl = new System.Collections.Generic.List<Furnish.Layout>();
            var R = room;
            if (R == null) return outl;

            var all = cl.Items.Where(p => p.S != null).ToList();
            // Món phụ gắn với món chủ gần nhất — dời cùng nhau
            var owner = new System.Collections.Generic.Dictionary<Furnish.Pl, Furnish.Pl>();
            // Links each accessory to the nearest item, by Manhattan distance between centres,
            // whose key starts with one of its anchor prefixes. An accessory with no such item is
            // not linked and is moved on its own.
            foreach(var p in all){ var an=AnchorOf(p.S.Key);if(an==null)continue;var c=all.Where(q=>q!=p&&an.Any(k=>q.S.Key.StartsWith(k,StringComparison.Ordinal)))
                .OrderBy(q=>Math.Abs(q.Box.Cu-p.Box.Cu)+Math.Abs(q.Box.Cv-p.Box.Cv)).FirstOrDefault();if(c!=null)owner[p]=c;}
            // Door zones are computed once and checked for every candidate.
            var doors = Furnish.DoorZones(R);
            foreach (var a in all.Where(p => !owner.ContainsKey(p)))   // dời TỪNG món, mỗi chỗ mới là một phương án
            {
                // The cluster is the primary item plus the accessories linked to it.
                var cl1 = new List<Furnish.Pl> { a };
                cl1.AddRange(owner.Where(kv => kv.Value == a).Select(kv => kv.Key));
                if (cl1.Any(p => Locks.Any(k => k.Pos && k.Id == Sig(p.S)))) continue;   // món được khóa vị trí thì giữ nguyên
                if (a.S.Key.StartsWith("SOFA", StringComparison.Ordinal) || a.Off > 150) continue;      // không dời sofa và món đặt xa tường
                if (cl1.Any(p => p.Off > 100000))              // món không dựa tường thì giữ nguyên
                    continue;
                // Everything outside the cluster stays fixed and is what the moved items are
                // tested against.
                var rest = all.Where(p => !cl1.Contains(p)).ToList();
                var s = a.Side; var f0 = Frame(R, s);
                Func<Furnish.Pl, double[][]> span = p => new[] { Local(f0, p.Box.U0, p.Box.V0), Local(f0, p.Box.U1, p.Box.V1) };
                // aA is the primary's centre along its own wall.
                var Pa=Local(f0, a.Box.Cu, a.Box.Cv);var aA = Pa[0];
                var seg = cl1.SelectMany(span).ToList();
                // spY and spX give the cluster's along-wall extent relative to aA, and dep its
                // greatest depth. For example, a bed centred at 2000 spanning 1200–2800 with a tab
                // from 700 to 1200 gives spY = -1300 and spX = 800.
                double spY = seg.Min(x => x[0]) - aA, spX = seg.Max(x => x[0]) - aA, dep = seg.Max(x => x[1]);

                for (int s2 = 0; s2 < 4; s2++)             // đổi tường đặt
                {
                    var f1 = Frame(R, s2);
                    // vị trí thử: hai đầu và giữa mỗi dải trống; cùng tường thì dời ±300/600
                    var cands = new List<double>();
                    // Bands shorter than the cluster are skipped. The candidates place the cluster
                    // flush with the start, flush with the end, or centred; for the band [0,3000]
                    // with spY -1300 and spX 800 they are 1300, 2200 and 1750.
                    foreach (var band in Furnish.FreeBand(R, s2, Math.Max(dep, 300), false, 50))
                    { if (band[1] - band[0] < spX - spY) continue; cands.Add(band[0] - spY); cands.Add(band[1] - spX); cands.Add((band[0] + band[1]) / 2 - (spY + spX) / 2); }
                    // On the same wall, shifts of ±300 and ±600 are also tried.
                    if (s2 == s) foreach (var d in new[] { -600.0, -300, 300, 600 }) cands.Add(aA + d);
                    // Candidates are rounded to 10 so that near-duplicate positions are tried only
                    // once.
                    foreach (var t2 in cands.Select(x => Math.Round(x / 10) * 10).Distinct())
                    {
                        if (s2 == s && Math.Abs(t2 - aA) < 150) continue;   // quá gần chỗ cũ
                        // Side turns by s2 - s, and the +8 keeps the modulo non-negative; for
                        // example, Side 3 with s = 3 and s2 = 0 gives 0. The box is moved with
                        // Move.
                        var mad = cl1.Select(p => new Furnish.Pl { S = p.S, Side = ((p.Side - s + s2 + 8) % 4), Faces = p.Faces, Box = Move(p.Box, f0, f1, t2 - aA) })
                            .ToList();
                        foreach (var m in mad)
                        {   // tính lại T/Off theo tường mới rồi mới Ok
                            // T becomes the centre along the new wall, and Off the nearer depth of
                            // the two corners, because Ok reads both.
                            var fm=Frame(R, m.Side);
                            var Ps=Local(fm, m.Box.Cu, m.Box.Cv);
                            double[] sp=Local(fm, m.Box.U0, m.Box.V0), sv=Local(fm, m.Box.U1, m.Box.V1);
                            m.T = Ps[0];
                            m.Off = Math.Min(sp[1], sv[1]);
                        }
                        // Each moved item is tested against rest and the door zones, not against
                        // the other items in its cluster.
                        if (!mad.All(m => Ok(R, m, rest, doors))) continue;

                        // The penalty is 4, plus 2 for changing walls, plus 1 per 2000 moved; for
                        // example, a 600 shift on the same wall gives cl.Score - 4.3.
                        double sc = cl.Score - 4 - (s2 != s ? 2 : 0) - Math.Abs(t2 - aA) / 2000.0;
                        var o = new Furnish.Layout { Items = rest.Concat(mad).ToList(), Score = sc };
                        o.Desc = Describe(o) + " (dời " + LowerFirst(Label(a.S)) + ")";
                        outl.Add(o);
                    }
                }
            }
            // Highest score first, across every wall and candidate.
            return outl.OrderByDescending(x => x.Score).ToList();
        }

        static bool Ok(Furnish.Room r, Furnish.Pl m, List<Furnish.Pl> rest, List<Furnish.R2> doors)
        {
            // The item must be inside the room and must not hit fixed items or door zones; Hit is
            // called with 1 in each check.
            if (!Furnish.Inside(r, m.Box)) return false;
            if (rest.Any(x => x.Box.Hit(m.Box, 1))) return false;
            if (doors.Any(z => z.Hit(m.Box, 1))) return false;
            // Items set more than 100 from their wall pass without the wall checks below.
            if (m.Off > 100) return true;          // không sát tường: không xét lối mở/cửa sổ/chỗ phía trước
            var f = Frame(r, m.Side);
            // a0 and a1 are the item's span along its wall, centred on T.
            var a0 = m.T - LenAlong(m) / 2;var a1 = m.T + LenAlong(m) / 2;
            // Không chắn lối thông mở trên cùng tường
            if (r.Ops.Any(x => x.Open && x.Side == m.Side && x.T0 < a1 - 1 && x.T1 > a0 + 1)) return false;
            // Only keys starting with an UnderWindowOk prefix may cover a window on their wall.
            if (!UnderWindowOk.Any(k => m.S.Key.StartsWith(k, StringComparison.Ordinal)) && Furnish.WinOn(r, m.Side, a0, a1)) return false;
            // Phía trước món phải hở — để mở tủ/cửa rút, chỗ đứng
            var fn = FrontNeed(m.S.Key);
            if (fn > 0)
            {
                // outd is the depth of the item's far face from the wall. The front zone runs from
                // outd to outd + fn over the item's span and must be inside the room and clear of
                // fixed items.
                var outd = Math.Max(Local(f, m.Box.U0, m.Box.V0)[1], Local(f, m.Box.U1, m.Box.V1)[1]);
                var f0 = World(f, a0, outd); var f1 = World(f, a1, outd + fn);
                var front = new Furnish.R2(f0[0], f0[1], f1[0], f1[1]);
                if (!Furnish.Inside(r, front) || rest.Any(x => x.Box.Hit(front, 1))) return false;
            }
            return true;
        }
        static double LenAlong(Furnish.Pl m)
        {
            // Odd sides run along v, even sides along u.
            return m.Side % 2 != 0 ? (m.Box.V1 - m.Box.V0) : (m.Box.U1 - m.Box.U0);
        }
        static string Describe(Furnish.Layout l)
        {
            // Lists only primary groups, each with its label, its size (mattress size for beds,
            // nominal width otherwise) and its wall name, except for items whose Off is above
            // 100000.
            var names = new List<string>();
            foreach (var g in Groups(l))
            {
                var i = g[0];
                if (AnchorOf(i.S.Key) != null) continue;
                var nm = i.S.Key.StartsWith("GIUONG", StringComparison.Ordinal) ? Furnish.Mm(Furnish.BedSize(i.S)) : Furnish.Mm(Nominal(i.S)[0]);
                var nh = i.S.Key.StartsWith("GIUONG", StringComparison.Ordinal) ? "giường" : LowerFirst(Label(i.S));
                names.Add(nh + " " + nm + (i.Off > 100000 ? "" : " tường " + Furnish.SideName(i.Side))); }
            return string.Join(", ", names);
        }

        static Picture MakePicture(Furnish.Layout l)
        {
            var p = new Picture();
            var r = room;
            // Maps room (u,v) coordinates to drawing points through the room's W.
            Func<double, double, PointF> W = (u, v) => {var q = r.W(u, v);
                return new PointF((float)q.X, (float)q.Y);
            };
            p.Walls.Add(r.Poly.Select(pt => W(pt.X, pt.Y)).ToArray());
            foreach (var d in r.Ops)
            {
                // Each opening is placed at depth 0 on its wall, using that wall's frame.
                var f = Frame(r, d.Side);
                Func<double, double, PointF> pt = (a, b) => { var q = World(f, a, b); 
                    return W(q[0], q[1]); };
                if (d.Open) p.Open.Add(new[] { pt(d.T0, 0), pt(d.T1, 0) });
                else if (!d.Door) p.Windows.Add(new[] { pt(d.T0, 0), pt(d.T1, 0) });
                else
                {
                    // Openings wider than 1200 are drawn with a half-width leaf; for example, w =
                    // 1600 gives an 800 leaf. The arc samples 13 points from (T0, leaf) to
                    // (T0+leaf, 0).
                    double w = d.T1 - d.T0, leaf = w > 1200 ? w / 2 : w;
                    var pts = new List<PointF> { pt(d.T0, 0), pt(d.T0, leaf) };
                    for (int k = 0; k <= 12; k++) { double a = Math.PI / 2 * (1 - (double)k / 12); pts.Add(pt(d.T0 + leaf * Math.Cos(a), leaf * Math.Sin(a))); }
                    p.Doors.Add(new[] { pt(d.T0, 0), pt(d.T1, 0) });   // ngưỡng
                    p.Doors.Add(pts.ToArray());                        // vòng cung mở
                }
            }
            foreach (var o in l.Items.Where(x => x.S != null))
            {
                var sh = new Shape { Id = Sig(o.S) };
                // Đủ bốn góc khung
                sh.Box = new[] { W(o.Box.U0, o.Box.V0), W(o.Box.U1, o.Box.V0), W(o.Box.U1, o.Box.V1), W(o.Box.U0, o.Box.V1) };
                try
                {
                    // Ensure runs before the outline is read. Any exception for one item is logged
                    // and that item falls back to its box.
                    Furnish.Ensure(db, o.S);
                    var segs = Outline(o.S);
                    // Block lines are used only while the block record is still valid and not
                    // erased.
                    if (segs != null && segs.Count > 0 && !o.S.Btr.IsNull && o.S.Btr.IsValid && !o.S.Btr.IsErased)
                    {
                        // Nét của block đặt theo vị trí món
                        using (var br = Furnish.Ref(r, o))
                        {
                            // The transform comes from a temporary reference made by Furnish.Ref,
                            // which is disposed once the lines are placed.
                            var mx = br.BlockTransform;
                            foreach (var s in segs)
                                sh.Lines.Add(s.Select(q => { var t = new Point3d(q.X, q.Y, 0).TransformBy(mx); return new PointF((float)t.X, (float)t.Y); }).ToArray());
                        }
                    }
                }
                catch (Exception ex) { RibbonUi.Log("FurnLive hinh " + o.S.Name + ": " + ex.Message); }
                // The fallback is the box closed back to its first corner, five points in all.
                if (sh.Lines.Count == 0) sh.Lines.Add(sh.Box.Concat(new[] { sh.Box[0] }).ToArray());
                p.Items.Add(sh);
            }
            // Bounds come from the walls and item boxes only; outline lines outside the boxes are
            // not included.
            var all = p.Walls.SelectMany(x => x).Concat(p.Items.SelectMany(x => x.Box)).ToList();
            float xmin = all.Min(q => q.X), ymin = all.Min(q => q.Y), xmax = all.Max(q => q.X), ymax = all.Max(q => q.Y);
            p.Bounds = new RectangleF(xmin, ymin, Math.Max(1, xmax - xmin), Math.Max(1, ymax - ymin));
            return p;
        }

        // Nét 2D của món (theo toạ độ block), lưu lại theo từng Spec
        static List<PointF[]> Outline(Furnish.Spec s)
        {
            List<PointF[]> o;
            // Results are cached per Spec object, empty ones included, so a spec with nothing
            // drawable is not read again.
            if (outlines.TryGetValue(s, out o)) return o;
            o = new List<PointF[]>();
            if (s.Geo != null)
            {
                // Geo takes precedence over the block definition when both exist.
                foreach (Entity e in s.Geo) Add(e, Matrix3d.Identity, o, 0);
            }
            else if (!s.Btr.IsNull && s.Btr.IsValid && !s.Btr.IsErased)
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var btr = tr.GetObject(s.Btr, OpenMode.ForRead) as BlockTableRecord;
                    if (btr != null)
                        foreach (ObjectId id in btr)
                        {
                            var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                            // Invisible entities are skipped, both here and inside nested blocks.
                            if (e != null && e.Visible) Add(e, Matrix3d.Identity, o, 0);
                        }
                    tr.Commit();
                }
            }
            outlines[s] = o;
            return o;
        }

        // Đổi một đối tượng thành nét (block lồng tối đa 3 cấp, tối đa 4000 nét)
        static void Add(Entity e, Matrix3d m, List<PointF[]> o, int depth)
        {
            // The limit is checked before each entity, so the list stops growing once it passes
            // 4000. Errors from any one entity are swallowed, and that entity draws nothing more.
            if (e == null || o.Count > 4000) return;
            Func<Point3d, PointF> P = q => { var t = q.TransformBy(m); return new PointF((float)t.X, (float)t.Y); };
            try
            {
                var br = e as BlockReference;
                if (br != null)
                {
                    // Nested blocks are followed to a depth of 3 below the top-level entities.
                    if (depth >= 3) return;
                    // The outer transform is applied after the nested block's own placement.
                    var m2 = m * br.BlockTransform;
                    using (var tr = br.Database != null ? br.Database.TransactionManager.StartOpenCloseTransaction() : null)
                    {
                        if (tr == null) return;
                        var btr = tr.GetObject(br.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
                        if (btr != null)
                            foreach (ObjectId id in btr)
                            {
                                var en = tr.GetObject(id, OpenMode.ForRead) as Entity;
                                if (en != null && en.Visible) Add(en, m2, o, depth + 1);
                            }
                        tr.Commit();
                    }
                    return;
                }
                var ln = e as Line;
                if (ln != null) { o.Add(new[] { P(ln.StartPoint), P(ln.EndPoint) }); return; }
                var pl = e as Polyline;
                if (pl != null)
                {
                    // A closed polyline gets its closing segment back to vertex 0; for example, 4
                    // vertices give 4 segments. Arc segments are sampled at 8 parameter steps.
                    int n = pl.NumberOfVertices, segs = pl.Closed ? n : n - 1;
                    var pts = new List<PointF> { P(pl.GetPoint3dAt(0)) };
                    for (int i = 0; i < segs; i++)
                    {
                        if (Math.Abs(pl.GetBulgeAt(i)) < 1e-9) pts.Add(P(pl.GetPoint3dAt((i + 1) % n)));
                        else for (int k = 1; k <= 8; k++) pts.Add(P(pl.GetPointAtParameter(i + k / 8.0)));
                    }
                    o.Add(pts.ToArray());
                    return;
                }
                var so = e as Solid;
                if (so != null)
                {
                    // Reads corners 0, 1, 3, 2 and then 0 again, so the outline forms a closed
                    // loop.
                    o.Add(new[] { P(so.GetPointAt(0)), P(so.GetPointAt(1)), P(so.GetPointAt(3)), P(so.GetPointAt(2)), P(so.GetPointAt(0)) });
                    return;
                }
                var cv = e as Curve;
                // Other curves are sampled at 25 evenly spaced parameter values; old-style 2D and
                // 3D polylines are excluded, and curves without a positive parameter range are
                // skipped.
                if (cv != null && !(e is Polyline2d) && !(e is Polyline3d))
                {
                    double t0 = cv.StartParam, t1 = cv.EndParam;
                    if (!(t1 > t0)) return;
                    var pts = new List<PointF>();
                    for (int k = 0; k <= 24; k++) pts.Add(P(cv.GetPointAtParameter(t0 + (t1 - t0) * k / 24.0)));
                    o.Add(pts.ToArray());
                }
            }
            catch { }
        }

        // Gửi lệnh về bản vẽ đang mở (chỉ khi có bảng)
        public static void Send(string kw)
        {
            // Does nothing without an active session with a panel, or without an active document.
            if (!Active || !Ui) return;
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            try
            {
                // Queues the keyword, followed by Enter, to run as a command in the active
                // document, then moves focus back to the drawing.
                doc.SendStringToExecute(kw + "\n", true, false, false);
                DtPalette.FocusDwg();
            }
            catch (Exception ex) { RibbonUi.Log("FurnLive send " + kw + ": " + ex.Message); }
        }
    }
}
