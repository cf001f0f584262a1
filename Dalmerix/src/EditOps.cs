/*
 * Keeps an editable house plan (E) together with the plan built from it (P), and applies user
 * edits to it: adding, moving, resizing, rotating, locking and deleting room boxes, changing
 * floors, walls, roof and lot, placing furniture, and placing doors and windows. An edit typically
 * calls Push to save a clone of E on the undo stack, changes E (often through PlanGen helpers,
 * across every linked copy of a box), sets Note through Say or Bad, and then calls Rebuild(true),
 * which rebuilds P and raises Changed. When an edit fails, the code drops or restores the saved
 * snapshot (PopUndo or Revert) and calls Rebuild(false), so no change notification is raised.
 * Rebuild also compares the top undo snapshot with E and rolls back any edit that removed, moved
 * or restyled a locked box. Sizes are in millimetres, with X running across the lot width O.W and
 * Y running along its depth O.D.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace TorvoLia
{
    /// <summary>
    /// Owns the undo and redo history for E; after each call, callers read P for drawing and
    /// Note/NoteBad for the status line.
    /// </summary>
    public class EditOps
    {
        /// <summary>
        /// Undo, Redo, Revert and the lock rollback assign a snapshot object to E, so PgBox or
        /// PgFurn references taken before those calls then belong to a plan that is no longer E.
        /// </summary>
        public PgFree E;        // mutable plan
        /// <summary>
        /// Rebuild sets this to null first and then to the result of PlanGen.FreeBuild; it stays
        /// null when E is null or the build throws, and CellOf, FloorName, OpenAt, BoxSideT and
        /// FindOpen fall back to defaults in that case.
        /// </summary>
        public PgPlan P;        // rebuilt plan
        /// <summary>
        /// Status text for the last action; Say sets it as information and Bad sets it as an error,
        /// and Rebuild overwrites it after a lock rollback or a build exception.
        /// </summary>
        public string Note;
        /// <summary>
        /// True when Note reports a failure.
        /// </summary>
        public bool NoteBad;
        /// <summary>
        /// Raised only by Rebuild(true), and only when no lock rollback happened; it still fires
        /// after FreeBuild throws, and Rebuild(false) never raises it.
        /// </summary>
        public Action<PgFree> Changed;
        /// <summary>
        /// Each entry is a clone of E taken just before an edit, so the top entry is the state that
        /// Rebuild's lock check and Revert treat as "before".
        /// </summary>
        private readonly Stack<PgFree> undo = new Stack<PgFree>();
        /// <summary>
        /// Filled only by Undo; any Push clears it, so a new edit discards the redo history.
        /// </summary>
        private readonly Stack<PgFree> redo = new Stack<PgFree>();
        /// <summary>
        /// Catalogue source per room kind, passed to PlanFurn.PickChair in AddFurn; callers may
        /// replace it or set it to null.
        /// </summary>
        public Func<string, List<PgFurnItem>> FurnItems = cell => PlanFurn.Items(cell, null);
        // The furniture of a room kind: FurnItems when set, else the library's; never null.
        public List<PgFurnItem> FurnItemsOf(string kind) { return (FurnItems != null ? FurnItems(kind) : PlanFurn.Items(kind, null)) ?? new List<PgFurnItem>(); }
        /// <summary>
        /// Appended to a success message whenever FitLinked reported that the linked box was
        /// pressed against a neighbouring room.
        /// </summary>
        private const string FitNote = " Áp sát phòng bên cạnh (không khoét phòng đang có).";
        /// <summary>
        /// When true, the next Rebuild skips the lock check; Rebuild always resets it to false, so
        /// it covers exactly one build.
        /// </summary>
        private bool noGuard;

        /// <summary>
        /// noGuard is set and notify is false, so the first build neither runs the lock check nor
        /// raises Changed.
        /// </summary>
        public EditOps(PgFree e)
        {
            E = e;
            noGuard = true;
            Rebuild(false);
        }

        /// <summary>
        /// The options live inside E, so setters such as SetLot and SetWalls change them in place
        /// and the Push clone captures the old values.
        /// </summary>
        public PgOpt O { get { return E.O; } }
        public bool CanUndo { get { return undo.Count > 0; } }
        public bool CanRedo { get { return redo.Count > 0; } }

        /// <summary>
        /// Must run before E is changed, because Rebuild and Revert treat the top of undo as the
        /// pre-edit state; with a null E nothing is saved.
        /// </summary>
        public void Push()
        {
            if (E == null) return;
            undo.Push(E.Clone());
            redo.Clear();
        }

        // Bỏ bước vừa đẩy (thao tác không được).
        public void PopUndo()
        {
            // Discards the snapshot without restoring E, so callers use it only when they have not
            // changed E or have already undone their changes (as Move, Rotate and CopyToFloor do).
            if (undo.Count > 0) undo.Pop();
        }

        /// <summary>
        /// After E is swapped, undo's top is the state from two edits back; noGuard stops the lock
        /// check from comparing against it, which would otherwise roll back an undo of a lock
        /// change.
        /// </summary>
        public void Undo()
        {
            if (undo.Count == 0) return;
            if (E != null) redo.Push(E.Clone());
            E = undo.Pop();
            noGuard = true;
            Say("Đã hoàn tác.");
            Rebuild(true);
        }

        /// <summary>
        /// Mirror of Undo: the current E goes to undo and the redo top becomes E, and the lock
        /// check is skipped for the same reason.
        /// </summary>
        public void Redo()
        {
            if (redo.Count == 0) return;
            if (E != null) undo.Push(E.Clone());
            E = redo.Pop();
            noGuard = true;
            Say("Đã làm lại.");
            Rebuild(true);
        }

        // Bỏ qua cổng "khối cố định" cho lần dựng kế tiếp.
        public void SkipGuard() { noGuard = true; }

        // Trả lại bước vừa đẩy + báo lý do.
        public void Revert(string why)
        {
            // Puts E back to the pushed snapshot (E stays as it is when undo is empty), reports
            // why as an error, and rebuilds without notifying.
            if (undo.Count > 0) E = undo.Pop();
            Bad(why);
            Rebuild(false);
        }

        // ---- Cổng "khối đã Cố định": so prev→cur theo Id, khối cố định bị xóa/dời/đổi thang
        //      thì trả về tên khối đó. ----
        public static string LockViolation(PgFree prev, PgFree cur)
        {
            // Returns a display label for the first offending box, or null; each locked box in
            // prev is looked up by Id on every floor of cur, so a box that changed floors is still
            // found.
            if (prev == null || cur == null) return null;
            for (int a = 0; a < prev.Floors.Count; a++)
                foreach (PgBox b in prev.Floors[a].Boxes.Where(bb => bb.Lock))
                {
                    // tf records which floor of cur held the match; the loop stops at the first
                    // floor that has one.
                    int tf = -1; PgBox t = null;
                    for (int j = 0; j < cur.Floors.Count && t == null; j++)
                    {
                        IEnumerable<PgBox> lk = cur.Floors[j].Boxes;
                        t = lk.FirstOrDefault(bb => bb.Id == b.Id);
                        if (t != null) tf = j;
                    }
                    // The label uses a 1-based floor number, for example index 0 gives floor 1.
                    string nm = (b.IsStair ? "Thang" : PlanGen.FreeName(b.Kind)) + " tầng " + (a + 1);
                    // An Id that is missing from cur counts as a deletion.
                    if (t == null) return nm + " (bị xóa)";
                    // When the matching box is no longer locked, nothing else is compared, so an
                    // edit that only unlocks a box, such as SetLock, passes the check.
                    if (t.Lock)
                    {
                        // Coordinates may differ by up to 0.5 mm: an X0 of 1000 becoming 1000.4
                        // passes, while 1001 is reported.
                        if (tf != a ||
                            Math.Abs(t.X0 - b.X0) > 0.5 || Math.Abs(t.Y0 - b.Y0) > 0.5 ||
                            Math.Abs(t.X1 - b.X1) > 0.5 || Math.Abs(t.Y1 - b.Y1) > 0.5) return nm;
                        // For stairs, the kind, turn, rotation, mirror and step count must match
                        // exactly, and the widths and lengths must match within 0.5 mm.
                        if (b.IsStair && (t.SKind != b.SKind || t.STurn != b.STurn || t.SRot != b.SRot ||
                            t.SMir != b.SMir || t.SN != b.SN || Math.Abs(t.SW - b.SW) > 0.5 ||
                            Math.Abs(t.SB - b.SB) > 0.5 || Math.Abs(t.SLand - b.SLand) > 0.5 ||
                            Math.Abs(t.SLiftW - b.SLiftW) > 0.5 || Math.Abs(t.SLiftD - b.SLiftD) > 0.5)) return nm;
                    }
                }
            return null;
        }

        /// <summary>
        /// Rebuild(true) is the notifying path after a successful edit; Rebuild(false) refreshes P
        /// after a failed or refused edit without raising Changed.
        /// </summary>
        public void Rebuild(bool notify)
        {
            // The lock check runs only on notifying builds that are not marked by noGuard.
            bool guard = notify && !noGuard;
            noGuard = false;
            // Only the top snapshot is compared, so the check covers the single most recent Push.
            string bad = (guard && undo.Count > 0) ? LockViolation(undo.Peek(), E) : null;
            if (bad != null)
            {   // thao tác vừa rồi đụng khối cố định ⇒ hoàn tác, giữ nguyên bản cũ + báo lý do
                // The rollback pops the snapshot, so the refused edit leaves no undo entry; redo
                // was already cleared by that edit's Push.
                E = undo.Pop();
                Note = "Không làm được: thao tác đụng khối đã cố định — " + bad +
                       ". Bỏ \"Cố định\" của khối đó để sửa.";
                NoteBad = true;
            }
            // Cleared before the build so that a failed build leaves P null rather than showing
            // the previous plan.
            P = null;
            if (E != null)
                try { P = PlanGen.FreeBuild(E); }
                catch (Exception ex) { Note = "Lỗi dựng: " + ex.Message; NoteBad = true; }
            // Skipped after a rollback, so observers never see the refused state.
            if (notify && bad == null && Changed != null) Changed(E);
        }

        private void Say(string t) { Note = t; NoteBad = false; }
        private void Bad(string t) { Note = t; NoteBad = true; }
        /// <summary>
        /// Returns null for a floor index outside E.Floors or an Id not found on that floor.
        /// </summary>
        public PgBox Box(int k, int id)
        {
            return (k >= 0 && k < E.Floors.Count) ? E.Floors[k].Boxes.FirstOrDefault(b => b.Id == id) : null;
        }

        /// <summary>
        /// Searches each floor with List.Contains and returns -1 when the box is on none.
        /// </summary>
        public int FloorOf(PgBox b)
        {
            for (int i = 0; i < E.Floors.Count; i++)
                if (E.Floors[i].Boxes.Contains(b)) return i;
            return -1;
        }

        /// <summary>
        /// Reads the last built plan and matches cells by Slot equal to the box Id; returns null
        /// when P is null, k is past the built floors, or no cell matches.
        /// </summary>
        public PgCell CellOf(int k, PgBox b)
        {
            return (P != null && k < P.Floors.Count)
                ? P.Floors[k].Cells.FirstOrDefault(c => c.Slot == b.Id) : null;
        }

        /// <summary>
        /// Uses the built floor title with the plan-title prefix removed and lower-cased; without P
        /// it falls back to a 1-based label, for example j = 2 gives "tầng 3".
        /// </summary>
        public string FloorName(int j)
        {
            return (P != null && j < P.Floors.Count)
                ? P.Floors[j].Title.Replace("MẶT BẰNG ", "").ToLower() : "tầng " + (j + 1);
        }

        /// <summary>
        /// Stairs always get the stair label; other boxes show their custom Name, or the kind's
        /// default name when Name is empty.
        /// </summary>
        public static string BoxName(PgBox b)
        {
            return b.IsStair ? "Thang" : (string.IsNullOrEmpty(b.Name) ? PlanGen.FreeName(b.Kind) : b.Name);
        }

        /// <summary>
        /// Converts millimetres to metres with two decimals in invariant culture, for example 3450
        /// gives "3.45".
        /// </summary>
        public static string M2(double mm) { return (mm / 1000.0).ToString("0.00", CI); }
        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator in every message and in parsed
        /// module tables.
        /// </summary>
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        /// <summary>
        /// Message shown when an edit is refused because the box is locked.
        /// </summary>
        string LockedNote(PgBox b)
        {
            return BoxName(b) + " đã cố định — bỏ \"Cố định\" để sửa.";
        }

        // ---- Kéo / đặt khối cho khớp mạng (hít cạnh phòng cùng tầng, bội 10 khi không chạm)
        List<double> Lines(int k, PgBox skip, bool xs)
        {
            // Snap lines for one axis: the lot edges 0 and W (or D), plus both edges of every
            // other box on floor k; with skip null, every box on the floor contributes.
            var v = new List<double> { 0, xs ? O.W : O.D };
            foreach (var o in E.Floors[k].Boxes)
                if (o != skip && (skip == null || skip.Link == 0 || o.Link != skip.Link)) // cặp liên tầng không hút nhau
                { v.Add(xs ? o.X0 : o.Y0); v.Add(xs ? o.X1 : o.Y1); }
            return v;
        }

        /// <summary>
        /// Picks the nearest line strictly closer than tol; when none qualifies, rounds to 10 mm.
        /// For example, with lines {0, 1200, 3000} and v = 1234, tol 50 gives 1200 and tol 20 gives
        /// 1230.
        /// </summary>
        static double Snap(double v, List<double> lines, double tol)
        {
            double best = v, bd = tol;
            // The comparison is strict, so on a tie the line that comes first in the list wins.
            foreach (var l in lines) { double d = Math.Abs(l - v); if (d < bd) { bd = d; best = l; } }
            return bd < tol ? best : Math.Round(v / 10.0) * 10.0; // bội số 10
        }

        // Cạnh gần nhất trong tol; không có ⇒ NaN.
        static double SnapLine(double v, List<double> lines, double tol)
        {
            // Starts at NaN and changes only when a line lies strictly within tol.
            double best = double.NaN, bd = tol;
            foreach (var l in lines) { double d = Math.Abs(l - v); if (d < bd) { bd = d; best = l; } }
            return best;
        }

        /// <summary>
        /// Tries snapping either the leading edge a or the trailing edge a + len and returns the
        /// new start; the closer snap wins, and a tie goes to the leading edge. With lines {1000,
        /// 4100}, len 3000 and tol 50: a = 980 gives 1000, a = 1070 gives 1100 through the trailing
        /// edge, and a = 1234 gives 1230.
        /// </summary>
        static double SnapMove(double a, double len, List<double> lines, double tol)
        {
            double s0 = SnapLine(a, lines, tol), s1 = SnapLine(a + len, lines, tol);
            bool h0 = !double.IsNaN(s0), h1 = !double.IsNaN(s1);
            if (h0 && (!h1 || Math.Abs(s0 - a) <= Math.Abs(s1 - (a + len)))) return s0;
            if (h1) return s1 - len;
            return Math.Round(a / 10.0) * 10.0;
        }

        // ---- kéo/đặt khối; trong tol thì hít cạnh, không thì bội 10
        public void Target(int k, PgBox b, double dx, double dy, double x, double y, bool move, int edge, double tol,
                           out double x0, out double y0, out double x1, out double y1)
        {
            // Only proposes a rectangle through the out values; b and E are left unchanged here.
            var lx = Lines(k, b, true);
            var ly = Lines(k, b, false);
            x0 = b.X0; y0 = b.Y0; x1 = b.X1; y1 = b.Y1;
            // Move mode shifts the box by dx, dy and keeps its size; x, y and edge are ignored.
            if (move)
            {
                double w = b.X1 - b.X0, d = b.Y1 - b.Y0;
                double nx0 = SnapMove(b.X0 + dx, w, lx, tol), ny0 = SnapMove(b.Y0 + dy, d, ly, tol);
                x0 = nx0; x1 = nx0 + w; y0 = ny0; y1 = ny0 + d;
            }
            else
            {
                // Edge bits: 1 is X0, 2 is X1, 4 is Y0 and 8 is Y1, and they combine for corners;
                // each dragged edge stays at least 300 mm from the opposite one. For example, with
                // X1 = 3000 and a snap to 2900, X0 becomes min(2900, 2700) = 2700.
                if ((edge & 1) != 0) x0 = Math.Min(Snap(x, lx, tol), b.X1 - 300);
                if ((edge & 2) != 0) x1 = Math.Max(Snap(x, lx, tol), b.X0 + 300);
                if ((edge & 4) != 0) y0 = Math.Min(Snap(y, ly, tol), b.Y1 - 300);
                if ((edge & 8) != 0) y1 = Math.Max(Snap(y, ly, tol), b.Y0 + 300);
                // Only unlinked boxes are passed through PlanGen.FreeLimit.
                if (b.Link == 0) PlanGen.FreeLimit(E, k, b, edge, ref x0, ref y0, ref x1, ref y1);
            }
        }

        // ---- đặt module mới (click)
        public PgBox Add(int k, string code, double cx, double cy)
        {
            // First tries the add on a clone, so an impossible placement leaves E untouched.
            var e = E.Clone();
            PgBox b = PlanGen.FreeAdd(e, k, code, cx, cy);
            double rx = cx, ry = cy;
            // On a failure that has a reason, the module row gives the width (column 2) and depth
            // (column 3) used to search for the nearest free spot.
            if (b == null && PlanGen.FreeAddWhy != null)
            {   // kẹt chỗ → tìm chỗ trống gần nhất
                string[] m = PlanGen.FreeModules.FirstOrDefault(x => x[0] == code);
                if (m != null && FreeSpot(k, double.Parse(m[2], CI), double.Parse(m[3], CI), false, cx, cy, out rx, out ry))
                { e = E.Clone(); b = PlanGen.FreeAdd(e, k, code, rx, ry); }
            }
            // Reports PlanGen's reason when one is set, otherwise a generic "cannot add" message.
            if (b == null) { Bad(PlanGen.FreeAddWhy ?? "Không thêm được " + PlanGen.FreeName(code) + "."); return null; }
            // More than 2% overlap on the trial clone moves the drop point to a free spot;
            // FreeSpot first sets rx, ry to the click point, so when no spot exists the click
            // point is used.
            if (Overlaps(e, k, b))   // chồng lên khối kế cận → dời đến chỗ trống
                FreeSpot(k, b.X1 - b.X0, b.Y1 - b.Y0, b.Link != 0, cx, cy, out rx, out ry);
            // The real add runs on E only after Push; the trial clone is discarded.
            Push();
            b = PlanGen.FreeAdd(E, k, code, rx, ry);
            // The real add can still fail, in which case the snapshot is dropped and nothing
            // changes.
            if (b == null)
            {
                PopUndo();
                Bad(PlanGen.FreeAddWhy ?? "Không thêm được " + PlanGen.FreeName(code) + ".");
                return null;
            }
            // Stairs and linked modules appear on every floor at the same spot, so their message
            // says so; other boxes report their size in metres.
            if (b.IsStair) Say(PlanGen.FreeStairText(b, E) + " — thang có ở mọi tầng, cùng chỗ.");
            else if (b.Link != 0) Say(PlanGen.FreeName(code) + ": có ở mọi tầng, cùng chỗ.");
            else Say("Đã thêm " + PlanGen.FreeName(code) + " " + M2(b.X1 - b.X0) + " × " + M2(b.Y1 - b.Y0) + " m.");
            Rebuild(true);
            return b;
        }

        /// <summary>
        /// Area of the intersection of box a with the rectangle; it is 0 when they do not
        /// intersect. For example, 0..1000 × 0..1000 against 500..1500 × 800..2000 gives 500 × 200
        /// = 100000 mm².
        /// </summary>
        static double Overlap(PgBox a, double x0, double y0, double x1, double y1)
        {
            return Math.Max(0.0, Math.Min(a.X1, x1) - Math.Max(a.X0, x0)) *
                   Math.Max(0.0, Math.Min(a.Y1, y1) - Math.Max(a.Y0, y0));
        }

        // Hai khối chồng nhau > 2% diện tích b (cùng liên kết tầng = cùng chỗ, không tính).
        static bool Overlaps(PgFree e, int k, PgBox b)
        {
            // An unlinked box is tested only against floor k; a linked box is tested on every
            // floor while its own linked copies are ignored. For a 3000 × 4000 box the threshold
            // is 240000 mm².
            double area = (b.X1 - b.X0) * (b.Y1 - b.Y0);
            for (int j = 0; j < e.Floors.Count; j++)
                if (j != k && b.Link == 0) continue;
                else foreach (PgBox o in e.Floors[j].Boxes)
                    if (o != b && (b.Link == 0 || o.Link != b.Link) &&
                        Overlap(o, b.X0, b.Y0, b.X1, b.Y1) > 0.02 * area) return true;
            return false;
        }

        // Chỗ đặt khối w×d trong khu đất (bước 100 hoặc sát mép khối có sẵn) không chồng
        // khối nào, gần tâm mong muốn (cx,cy) nhất. False = hết chỗ.
        bool FreeSpot(int k, double w, double d, bool allFloors, double cx, double cy, out double fx, out double fy)
        {
            // The out values start at the desired centre, so a false return leaves them there.
            fx = cx; fy = cy;
            double best = double.MaxValue;
            // A footprint larger than the lot in either direction cannot fit anywhere.
            if (w > O.W || d > O.D) return false;
            // Obstacles are the boxes on floor k, or the boxes on all floors when a linked box
            // must be free on every floor.
            var boxes = new List<PgBox>();
            for (int j = 0; j < E.Floors.Count; j++)
                if (j == k || allFloors) boxes.AddRange(E.Floors[j].Boxes);
            var xs = new List<double>();
            var ys = new List<double>();
            // Candidate corners lie on a 100 mm grid; for example, W = 5000 and w = 3000 give 0,
            // 100, … 2000.
            for (double v = 0; v <= O.W - w + 0.5; v += 100) xs.Add(v);
            for (double v = 0; v <= O.D - d + 0.5; v += 100) ys.Add(v);
            // Flush against the far lot edges, even when that position is not on the 100 mm grid.
            xs.Add(O.W - w); ys.Add(O.D - d);                // sát mép phải/sau
            foreach (PgBox o in boxes)
            {
                // Flush against each side of every existing box.
                xs.Add(o.X1); xs.Add(o.X0 - w);              // khớp sát khối/phòng đang có
                ys.Add(o.Y1); ys.Add(o.Y0 - d);
            }
            // Candidates outside the lot (allowing 0.5 mm) are dropped and duplicates are removed
            // before the nested scan.
            foreach (double px in xs.Where(x => x >= -0.5 && x <= O.W - w + 0.5).Distinct())
                foreach (double py in ys.Where(y => y >= -0.5 && y <= O.D - d + 0.5).Distinct())
                {
                    // Manhattan distance from the candidate centre to the target; candidates that
                    // are no better are skipped before the costlier clash test.
                    double dist = Math.Abs(px + w / 2 - cx) + Math.Abs(py + d / 2 - cy);
                    if (dist >= best) continue;
                    bool clash = false;
                    foreach (PgBox o in boxes)
                        if (Overlap(o, px, py, px + w, py + d) > 1.0) { clash = true; break; }
                    if (clash) continue;
                    best = dist;
                    // Returns a centre rather than a corner, because Add passes it to
                    // PlanGen.FreeAdd as the click point.
                    fx = px + w / 2;
                    fy = py + d / 2;
                }
            return best < double.MaxValue;
        }

        // ---- dời khối (khối liên kết dời cùng lúc ở mọi tầng)
        public void Move(int k, PgBox b, int kTo, double dx, double dy, double tol)
        {
            // Locked boxes are refused before anything is pushed; Rebuild(false) only refreshes
            // the plan.
            if (b.Lock) { Bad(LockedNote(b)); Rebuild(false); return; }
            // Linked boxes cannot change floor, so their target floor stays k.
            int t = b.Link == 0 ? kTo : k;
            double x0, y0, x1, y1;
            // Snapping uses the destination floor's edges.
            Target(t, b, dx, dy, 0, 0, true, 0, tol, out x0, out y0, out x1, out y1);
            Push();
            // A copy of the original geometry and furniture, kept so Restore can put b back if
            // settling fails.
            var old = b.Clone();
            // The same offset is applied to every linked copy; each copy is then clamped to the
            // lot, and stair copies are rebuilt for the tallest floor height.
            double ddx = x0 - b.X0, ddy = y0 - b.Y0;
            foreach (PgBox c in PlanGen.FreeLinkedBoxes(E, b).ToList())
            { c.X0 += ddx; c.X1 += ddx; c.Y0 += ddy; c.Y1 += ddy; PlanGen.FreeClamp(c, O);
              if (c.IsStair) PlanGen.FreeStairBox(c, O, PlanGen.FreeMaxH(E), false); }
            // An unlinked box moving to another floor is transferred between the floors' lists.
            if (t != k) { E.Floors[k].Boxes.Remove(b); E.Floors[t].Boxes.Add(b); }
            bool fit = false;                              // thang dời sát phòng khác (không khoét)
            // Linked boxes are fitted against neighbours and carved; unlinked boxes push other
            // rooms through FreeResolve with mode 1.
            if (b.Link != 0) { fit = FitLinked(t, b); PlanGen.FreeCarve(E, b); }
            else PlanGen.FreeResolve(E, t, b, 1);          // đẩy phòng khác
            // When FreeSettle fails, b is returned to its floor and geometry and the snapshot is
            // dropped.
            if (!PlanGen.FreeSettle(E, t, b, false))       // hết chỗ ⇒ trả lại
            {
                if (t != k) { E.Floors[t].Boxes.Remove(b); E.Floors[k].Boxes.Add(b); }
                Restore(b, old); PopUndo();
                Bad("Không dời được " + BoxName(b) + ": chỗ đó không còn chỗ trống (khối sẽ nằm chồng lên phòng khác).");
                Rebuild(false); return;
            }
            // Reports the new offsets from the left edge (X0) and from the front (Y0) in metres,
            // plus the floor when it changed.
            Say(BoxName(b) + (t != k ? " sang " + FloorName(t) : "") + ": cách trái " + M2(b.X0) + " m, cách mặt tiền " + M2(b.Y0) + " m." + (fit ? FitNote : ""));
            Rebuild(true);
        }

        /// <summary>
        /// Every linked copy receives the same rectangle, computed on floor k, and is then clamped;
        /// stairs are refitted and rebuilt.
        /// </summary>
        public void Resize(int k, PgBox b, int edge, double x, double y, double tol)
        {
            if (b.Lock) { Bad(LockedNote(b)); Rebuild(false); return; }
            double x0, y0, x1, y1;
            Target(k, b, 0, 0, x, y, false, edge, tol, out x0, out y0, out x1, out y1);
            Push();
            foreach (PgBox c in PlanGen.FreeLinkedBoxes(E, b).ToList())
            {
                c.X0 = x0; c.Y0 = y0; c.X1 = x1; c.Y1 = y1;
                PlanGen.FreeClamp(c, O);
                if (c.IsStair) { PlanGen.FreeStairFit(c, O, PlanGen.FreeMaxH(E)); PlanGen.FreeStairBox(c, O, PlanGen.FreeMaxH(E), false); }
            }
            // Only linked boxes are carved here; unlinked boxes keep the clamped rectangle.
            if (b.Link != 0) PlanGen.FreeCarve(E, b);      // liên kết không đụng phòng khác
            Say(b.IsStair ? PlanGen.FreeStairText(b, E) : BoxName(b) + " " + M2(b.X1 - b.X0) + " × " + M2(b.Y1 - b.Y0) + " m.");
            Rebuild(true);
        }

        // Khung trong phòng (CellOf) → không thì tính từ kích thước khối
        void RoomRect(int k, PgBox b, out double x0, out double y0, out double x1, out double y1)
        {
            // Prefers the inner room rectangle from the built cell; before a build, or when no
            // cell matches, PlanGen.FreeInner estimates it from the box.
            var c = CellOf(k, b);
            if (c != null) { x0 = c.NX0; y0 = c.NY0; x1 = c.NX1; y1 = c.NY1; return; }
            PlanGen.FreeInner(b, O, out x0, out y0, out x1, out y1);
        }

        /// <summary>
        /// Rotates the box a quarter turn around its centre on every floor of its link group, and
        /// turns its furniture with it.
        /// </summary>
        public void Rotate(int k0, PgBox b)
        {
            if (b.Lock) { Bad(LockedNote(b)); Rebuild(false); return; }
            // Stairs only step SRot through 0..3 and are refitted and fitted through StairEdit.
            if (b.IsStair) { StairEdit(b, q => q.SRot = (q.SRot + 1) % 4, true, true); return; }
            Push();
            var old = b.Clone();
            for (int i = 0; i < E.Floors.Count; i++)       // xoay đồ đạc trong phòng mọi tầng của khối/cặp
                foreach (PgBox c in E.Floors[i].Boxes.Where(z => z == b || (b.Link != 0 && z.Link == b.Link)).ToList())
                {
                    double ox, oy, ox1, oy1;
                    RoomRect(i, c, out ox, out oy, out ox1, out oy1);
                    // After the turn the room's width is the old depth and its depth the old
                    // width, so iw and idd already describe the rotated room.
                    double icx = (ox + ox1) / 2, icy = (oy + oy1) / 2, iw = oy1 - oy, idd = ox1 - ox; // phòng sau khi xoay
                    foreach (PgFurn f in c.Furn)
                    {
                        double qw, qdd, fcx, fcy; int rt;
                        PlanFurn.Place(f, ox, oy, ox1, oy1, out fcx, out fcy, out rt, out qw, out qdd);
                        // Turns the item's offset from the room centre by 90°: (kx, ky) becomes
                        // (-ky, kx), for example (500, 0) becomes (0, 500).
                        double kcx = fcx - icx, kcy = fcy - icy, ncx = icx - kcy, ncy = icy + kcx;   // tâm sau xoay quanh tâm phòng
                        // Wall-bound items advance to the next wall index; free items (-1) stay
                        // free.
                        f.Wall = f.Wall >= 0 ? (f.Wall + 1) % 4 : -1;
                        f.Rot = (rt + 90) % 360;
                        // U and V are stored relative to the lower corner of the rotated room.
                        f.U = ncx - (icx - iw / 2); f.V = ncy - (icy - idd / 2);
                    }
                    double gx = (c.X0 + c.X1) / 2, gy = (c.Y0 + c.Y1) / 2;
                    double gW = c.X1 - c.X0, gD = c.Y1 - c.Y0;
                    // Swaps width and depth around the same centre, rounded to 10 mm; for example,
                    // centre (2000, 3000) with W 3000 and D 4000 gives X 0..4000 and Y 1500..4500.
                    c.X0 = Math.Round((gx - gD / 2) / 10) * 10; c.X1 = c.X0 + gD;
                    c.Y0 = Math.Round((gy - gW / 2) / 10) * 10; c.Y1 = c.Y0 + gW;
                    PlanGen.FreeClamp(c, O);
                }
            bool fit = false;
            // Same follow-up as Move: a linked box is fitted and carved, an unlinked one pushes
            // neighbours, and a failed settle restores b.
            if (b.Link != 0) { fit = FitLinked(k0, b); PlanGen.FreeCarve(E, b); }     // thang sát phòng khác
            else PlanGen.FreeResolve(E, k0, b, 1);
            if (!PlanGen.FreeSettle(E, k0, b, false))      // xoay ra ngoài/đè phòng ⇒ trả lại
            { Restore(b, old); PopUndo(); Bad("Không xoay được " + BoxName(b) + ": không đủ chỗ trống (khối sẽ nằm chồng lên phòng khác)."); Rebuild(false); return; }
            Say(BoxName(b) + " xoay 90°: " + M2(b.X1 - b.X0) + " × " + M2(b.Y1 - b.Y0) + " m." + (fit ? FitNote : ""));
            Rebuild(true);
        }

        /// <summary>
        /// Removes every linked copy from every floor, so deleting a stair removes it from the
        /// whole house.
        /// </summary>
        public void Delete(PgBox b)
        {
            if (b.Lock) { Bad(LockedNote(b)); Rebuild(false); return; }
            Push();
            foreach (PgBox c in PlanGen.FreeLinkedBoxes(E, b).ToList())
                foreach (PgFreeFloor f in E.Floors) f.Boxes.Remove(c);
            Say("Đã xóa " + BoxName(b) + (b.Link != 0 ? " (mọi tầng)" : "") + ".");
            Rebuild(true);
        }

        /// <summary>
        /// Clears the custom name and all furniture of the box; Kind is not among the fields
        /// LockViolation compares, so this also runs on locked boxes.
        /// </summary>
        public void ChangeKind(PgBox b, string code)
        {
            Push();
            b.Kind = code; b.Name = null; b.Furn.Clear();
            Say("Đổi thành " + PlanGen.FreeName(code) + ".");
            Rebuild(true);
        }

        // Chép nguyên phòng (cùng kích thước/tên) sang tầng khác — chỗ trống ở tầng đích;
        // không có chỗ ⇒ trả lại.
        public void CopyToFloor(PgBox b, int to)
        {
            // The copy gets a fresh Id from E.Next and starts unlocked, so the lock check does not
            // treat it as an existing locked box.
            Push();
            PgBox nb = b.Clone();
            nb.Id = E.Next++; nb.Lock = false;
            E.Floors[to].Boxes.Add(nb);
            PlanGen.FreeResolve(E, to, nb, 0);
            // If the copy cannot settle on the target floor, it is removed and the snapshot
            // dropped, leaving E as before.
            if (!PlanGen.FreeSettle(E, to, nb, true))
            {
                E.Floors[to].Boxes.Remove(nb); PopUndo();
                Bad("Không chép được " + BoxName(b) + " sang " + FloorName(to) + ": chỗ đó đã kín (khối sẽ nằm chồng lên phòng khác)."); Rebuild(false); return;
            }
            Say("Đã chép " + BoxName(b) + " sang " + FloorName(to) + ".");
            Rebuild(true);
        }

        /// <summary>
        /// Copies back the coordinates and puts back the saved furniture list object.
        /// </summary>
        static void Restore(PgBox b, PgBox old)
        {
            b.X0 = old.X0; b.Y0 = old.Y0; b.X1 = old.X1; b.Y1 = old.Y1; b.Furn = old.Furn;
        }

        // Bỏ liên kết: chỉ giữ khối ở tầng này, bỏ bản ở các tầng khác
        public void KeepOnlyHere(PgBox b)
        {
            // Removes the other members of b's link group from all floors and then sets b.Link to
            // 0, so b becomes an ordinary box on its own floor.
            Push();
            foreach (PgFreeFloor f in E.Floors) f.Boxes.RemoveAll(q => q.Link == b.Link && q != b);
            b.Link = 0;
            Rebuild(true);
        }

        // ---- cố định/mở khóa khối: khối đã cố định không bị kéo/co giãn/xoay/xóa (đụng
        //      vào thì hoàn tác). Khối liên kết đổi cùng lúc. ----
        public void SetLock(PgBox b, bool on)
        {
            // Does nothing when the state already matches; otherwise every linked copy is
            // switched, so the whole group is locked or unlocked at once.
            if (b.Lock == on) return;
            Push();
            foreach (PgBox c in PlanGen.FreeLinkedBoxes(E, b).ToList()) c.Lock = on;
            Say(on ? BoxName(b) + " đã cố định: không kéo / co giãn / xoay / xóa." : BoxName(b) + ": bỏ cố định.");
            Rebuild(true);
        }

        // ---- type-in geometry (mm) ----
        public void Geo(PgBox b, Action<PgBox> change)
        {
            // Applies a typed-in change to each linked copy; each side is then kept at least 300
            // mm (for example X0 1000 with X1 1200 becomes X1 1300) before clamping.
            if (b.Lock) { Bad(LockedNote(b)); Rebuild(false); return; }
            Push();
            foreach (PgBox c in PlanGen.FreeLinkedBoxes(E, b).ToList())
            {
                change(c);
                if (c.X1 - c.X0 < 300) c.X1 = c.X0 + 300;
                if (c.Y1 - c.Y0 < 300) c.Y1 = c.Y0 + 300;
                PlanGen.FreeClamp(c, O);
                if (c.IsStair)
                {
                    PlanGen.FreeStairFit(c, O, PlanGen.FreeMaxH(E));
                    PlanGen.FreeStairBox(c, O, PlanGen.FreeMaxH(E), false);
                }
            }
            if (b.Link != 0) PlanGen.FreeCarve(E, b);
            else for (int j = 0; j < E.Floors.Count; j++) if (E.Floors[j].Boxes.Contains(b)) PlanGen.FreeResolve(E, j, b, 2);
            Say(b.IsStair ? PlanGen.FreeStairText(b, E) : BoxName(b) + " " + M2(b.X1 - b.X0) + " × " + M2(b.Y1 - b.Y0) + " m.");
            Rebuild(true);
        }

        /// <summary>
        /// Applies change to every stair copy; refit is passed on to FreeStairBox, fit optionally
        /// runs FitLinked on b's floor, and carving always follows.
        /// </summary>
        public void StairEdit(PgBox b, Action<PgBox> change, bool refit, bool fit = false)
        {
            if (b.Lock) { Bad(LockedNote(b)); Rebuild(false); return; }
            Push();
            foreach (PgBox c in PlanGen.FreeLinkedBoxes(E, b).ToList())
            { change(c); if (refit) PlanGen.FreeStairBox(c, O, PlanGen.FreeMaxH(E), true); }
            bool fitted = false;
            if (fit) { int k = E.Floors.FindIndex(f => f.Boxes.Contains(b)); if (k >= 0) fitted = FitLinked(k, b); }
            PlanGen.FreeCarve(E, b);
            Say(PlanGen.FreeStairText(b, E) + (fitted ? FitNote : ""));
            Rebuild(true);
        }

        // Khối liên kết áp sát phòng khác quanh nó; thang dựng lại ở mọi tầng
        bool FitLinked(int k, PgBox b)
        {
            // Returns false without touching stairs when PlanGen.FreeFitLinked reports no fit;
            // otherwise every stair copy is rebuilt to match the fitted box.
            if (!PlanGen.FreeFitLinked(E, k, b)) return false;
            foreach (PgBox c in PlanGen.FreeLinkedBoxes(E, b).ToList())
                if (c.IsStair) PlanGen.FreeStairBox(c, O, PlanGen.FreeMaxH(E), false);
            return true;
        }

        /// <summary>
        /// When PlanGen cannot reverse the stair, the snapshot is dropped and an error is shown.
        /// </summary>
        public void StairReverse(PgBox b)
        {
            if (b.Lock) { Bad(LockedNote(b)); Rebuild(false); return; }
            Push();
            if (!PlanGen.FreeStairReverse(E, b)) { PopUndo(); Bad("Không đảo được hướng thang này."); Rebuild(false); return; }
            PlanGen.FreeCarve(E, b);
            Say("Đảo hướng lên / xuống: " + PlanGen.FreeStairText(b, E));
            Rebuild(true);
        }

        /// <summary>
        /// Step count for the stair at the house's tallest floor height.
        /// </summary>
        public int StairSteps(PgBox b) { return PlanGen.FreeStairN(b, PlanGen.FreeMaxH(E)); }

        /// <summary>
        /// A value of 0 or less makes the message mark the height as taken from the program; the
        /// shown height comes from PlanGen.FreeFloorH after refitting.
        /// </summary>
        public void SetLevelH(int k, double v)
        {
            Push();
            E.Floors[k].H = v;
            PlanGen.FreeRefit(E);
            Say("Cao " + FloorName(k) + " " + M2(PlanGen.FreeFloorH(E, k)) + " m" + (v <= 0 ? " (theo chương trình)" : "") + ".");
            Rebuild(true);
        }

        /// <summary>
        /// Both thicknesses are rounded and clamped to 50..600 mm; a value of 0 or less leaves that
        /// thickness unchanged.
        /// </summary>
        public void SetWalls(double to, double ti)
        {
            Push();
            double oldT = O.To;
            if (to > 0) O.To = Math.Max(50, Math.Min(600, Math.Round(to)));
            PgGrid gr = E.Grid;
            // Edge grid lines move only when both column sizes still equal max(old thickness, 200)
            // within 1 mm, that is, when the grid was not customised.
            if (gr != null && O.To != oldT && Math.Abs(gr.CW - Math.Max(oldT, 200)) < 1 && Math.Abs(gr.CD - Math.Max(oldT, 200)) < 1)
            {   // lưới chưa tùy biến (đúng bề dày cũ) ⇒ cột mép dời theo
                // For example, old thickness 220 and new 150 give oc 220 and nc 200, so a line at
                // 110 moves to 100 and a line at W − 110 moves to W − 100.
                double oc = gr.CW, nc = Math.Max(O.To, 200);
                gr.CW = gr.CD = nc;
                for (int i = 0; i < gr.Xs.Count; i++)
                {
                    if (Math.Abs(gr.Xs[i] - oc / 2) < 1) gr.Xs[i] = nc / 2;
                    else if (Math.Abs(gr.Xs[i] - (O.W - oc / 2)) < 1) gr.Xs[i] = O.W - nc / 2;
                }
                for (int i = 0; i < gr.Ys.Count; i++)
                {
                    if (Math.Abs(gr.Ys[i] - oc / 2) < 1) gr.Ys[i] = nc / 2;
                    else if (Math.Abs(gr.Ys[i] - (O.D - oc / 2)) < 1) gr.Ys[i] = O.D - nc / 2;
                }
            }
            if (ti > 0) O.Ti = Math.Max(50, Math.Min(600, Math.Round(ti)));
            PlanGen.FreeRefit(E);
            Say("Tường bao " + O.To.ToString("0", CI) + " mm, tường ngăn " + O.Ti.ToString("0", CI) + " mm (cả nhà).");
            Rebuild(true);
        }

        /// <summary>
        /// Keeps per-floor thickness overrides on one wall line: overrides on the same axis within
        /// 1 mm that overlap r0..r1 are trimmed to the parts outside that range, and t &gt; 0 then
        /// adds a segment clamped to 50..1000 mm.
        /// </summary>
        void WallTCore(int k, bool vert, double c, double r0, double r1, double t)
        {
            PgFreeFloor fl = E.Floors[k];
            if (fl.Walls == null) fl.Walls = new List<PgWallT>();
            var keep = new List<PgWallT>();
            foreach (PgWallT w in fl.Walls)
            {
                double wc = w.Vertical ? w.X0 : w.Y0;
                double a0 = w.Vertical ? Math.Min(w.Y0, w.Y1) : Math.Min(w.X0, w.X1);
                double a1 = w.Vertical ? Math.Max(w.Y0, w.Y1) : Math.Max(w.X0, w.X1);
                // Overrides with the other orientation, on another line, or only touching the
                // range are kept unchanged.
                if (w.Vertical != vert || Math.Abs(wc - c) > 1 || a1 <= r0 + 1 || a0 >= r1 - 1)
                { keep.Add(w); continue; }
                // For example, an override from 0 to 6000 with r0 2000 and r1 4000 keeps 0..2000
                // and 4000..6000 at its old thickness.
                if (a0 < r0 - 1) keep.Add(Seg(vert, c, a0, r0, w.T));
                if (a1 > r1 + 1) keep.Add(Seg(vert, c, r1, a1, w.T));
            }
            // With t of 0 or less, no segment is added, so that stretch goes back to the general
            // thickness.
            if (t > 0) keep.Add(Seg(vert, c, r0, r1, Math.Max(50, Math.Min(1000, Math.Round(t)))));
            fl.Walls = keep;
        }

        /// <summary>
        /// A vertical segment has constant X = c and runs along Y; a horizontal one has constant Y
        /// = c and runs along X.
        /// </summary>
        static PgWallT Seg(bool vert, double c, double r0, double r1, double t)
        {
            return vert ? new PgWallT { X0 = c, X1 = c, Y0 = r0, Y1 = r1, T = t }
                        : new PgWallT { Y0 = c, Y1 = c, X0 = r0, X1 = r1, T = t };
        }

        /// <summary>
        /// Describes a custom thickness over the run length, or a return to the general outer and
        /// inner thicknesses when t is 0 or less.
        /// </summary>
        string WallTText(double r0, double r1, double t)
        {
            return t > 0 ? "dày " + Math.Round(t).ToString("0", CI) + " mm trên đoạn " + M2(r1 - r0) + " m"
                         : "về bề dày chung (tường bao " + O.To.ToString("0", CI) + " / ngăn " + O.Ti.ToString("0", CI) + " mm)";
        }

        public void SetWallT(int k, bool vert, double c, double r0, double r1, double t)
        {
            // Checked before Push, so a bad floor index or a run shorter than 1 mm leaves no undo
            // entry.
            if (k < 0 || k >= E.Floors.Count || r1 - r0 < 1) return;
            Push();
            WallTCore(k, vert, c, r0, r1, t);
            Say("Tường " + WallTText(r0, r1, t) + ".");
            Rebuild(true);
        }

        // Cạnh khối (0 trái, 1 phải, 2 trước, 3 sau): trục c và đoạn r0..r1
        public static void BoxSide(PgBox b, int side, out bool vert, out double c, out double r0, out double r1)
        {
            // Sides 0 and 1 are vertical lines at X0 and X1 that span Y0..Y1; sides 2 and 3 are
            // horizontal lines at Y0 and Y1 that span X0..X1.
            vert = side < 2;
            c = side == 0 ? b.X0 : side == 1 ? b.X1 : side == 2 ? b.Y0 : b.Y1;
            r0 = vert ? b.Y0 : b.X0;
            r1 = vert ? b.Y1 : b.X1;
        }

        // Bề dày tường hiện tại ở cạnh đó (từ mặt bằng đã dựng); chưa dựng ⇒ 0
        public double BoxSideT(int k, PgBox b, int side)
        {
            // Returns 0 when nothing has been built for that floor.
            if (P == null || k < 0 || k >= P.Floors.Count) return 0;
            bool vert; double c, r0, r1;
            BoxSide(b, side, out vert, out c, out r0, out r1);
            double t = 0;
            foreach (PgWall w in P.Floors[k].Walls)
            {
                // A built wall counts as vertical when its X extent is not larger than its Y
                // extent.
                bool wv = w.X1 - w.X0 <= w.Y1 - w.Y0;
                if (wv != vert) continue;
                double wa0 = vert ? w.X0 : w.Y0, wa1 = vert ? w.X1 : w.Y1;
                double wb0 = vert ? w.Y0 : w.X0, wb1 = vert ? w.Y1 : w.X1;
                // A wall matches when the side line lies within its thickness (±1 mm) and their
                // runs share more than 1 mm; the thickest match is returned.
                if (c >= wa0 - 1 && c <= wa1 + 1 && Math.Min(wb1, r1) - Math.Max(wb0, r0) > 1)
                    t = Math.Max(t, w.T);
            }
            return t;
        }

        // Đặt lại bề dày cạnh khối: t ≤ 0 ⇒ về bề dày chung; khối liên kết ⇒ mọi tầng
        public void SetBoxWallT(int k, PgBox b, int side, double t)
        {
            // Checked before Push, so an invalid floor leaves no undo entry.
            if (k < 0 || k >= E.Floors.Count) return;
            bool vert; double c, r0, r1;
            BoxSide(b, side, out vert, out c, out r0, out r1);
            Push();
            for (int fi = 0; fi < E.Floors.Count; fi++)
            {
                // Floor k is always edited; other floors are edited only for a linked box and only
                // when they hold a member of its link group.
                if (fi != k && (b.Link == 0 || !E.Floors[fi].Boxes.Any(q => q.Link == b.Link))) continue;
                WallTCore(fi, vert, c, r0, r1, t);
            }
            // The side labels follow BoxSide: 0 left, 1 right, 2 front, 3 back.
            Say("Tường " + (side == 2 ? "trước" : side == 1 ? "phải" : side == 0 ? "trái" : "sau")
                + " của " + BoxName(b) + " " + WallTText(r0, r1, t) + (b.Link != 0 ? " (mọi tầng)." : "."));
            Rebuild(true);
        }

        public void SetRoof(int kind, bool gable, int style)
        {
            Push();
            // The kind is clamped to 0..3 so it can index RoofNames; the gable option is kept only
            // for kinds 1 and 2, and style becomes 0 or 1.
            O.Roof = Math.Max(0, Math.Min(3, kind));
            O.RoofGable = gable && O.Roof > 0 && O.Roof < 3;
            O.Style = style > 0 ? 1 : 0;
            Say("Mái tầng trên cùng: " + RoofNames[O.Roof] + (O.RoofGable ? ", 2 mái đầu hồi" : "") +
                (O.Style > 0 ? "; mặt đứng tân cổ điển" : "") + ".");
            Rebuild(true);
        }
        static readonly string[] RoofNames = { "mái bằng", "mái Nhật", "mái Thái", "mái Mansard" };

        /// <summary>
        /// Delegates the copy to PlanGen; furn chooses whether furniture is copied too, as the
        /// message says.
        /// </summary>
        public void CopyFloor(int from, int to, bool furn = false)
        {
            Push();
            PlanGen.FreeCopyFloor(E, from, to, furn);
            Say("Đã chép bố trí " + FloorName(from) + " sang " + FloorName(to) + (furn ? " (cả nội thất)." : " (phòng + cửa, không nội thất)."));
            Rebuild(true);
        }

        public void ClearFloor(int k)
        {
            Push();
            // Linked boxes (stairs, lifts, light wells) and locked boxes stay, so clearing a floor
            // never triggers the lock rollback.
            E.Floors[k].Boxes.RemoveAll(q => q.Link == 0 && !q.Lock);
            Say("Đã xóa hết " + FloorName(k) + " (trừ thang / thang máy / khối cố định).");
            Rebuild(true);
        }

        public void SetLot(double w, double d)
        {
            Push();
            // Rounded and clamped to 2.5–30 m wide and 5–60 m deep; every box is then clamped into
            // the new lot before refitting.
            O.W = Math.Max(2500, Math.Min(30000, Math.Round(w)));
            O.D = Math.Max(5000, Math.Min(60000, Math.Round(d)));
            foreach (PgFreeFloor f in E.Floors) foreach (PgBox b in f.Boxes) PlanGen.FreeClamp(b, O);
            PlanGen.FreeRefit(E);
            Say("Khu đất " + M2(O.W) + " × " + M2(O.D) + " m.");
            Rebuild(true);
        }

        public void SetParty(bool on)
        {
            Push();
            // The message says that with both sides party walls, no side windows are opened.
            O.Party = on;
            Say(on ? "Hai bên sát nhà bên: không mở cửa sổ ra hai bên." : "Hai bên thoáng: mở được cửa sổ ra hai bên.");
            Rebuild(true);
        }

        bool HasTum()
        {
            // A top floor counts as a tum only when the level list has one entry per floor.
            return O.Levels.Count == E.Floors.Count && O.Levels.Count > 0 && O.Levels[O.Levels.Count - 1].Tum;
        }

        // ---- tầng mới: tum ở trên cùng, tầng thường ngay dưới tum (nếu có);
        //      khối liên kết (thang/thang máy/giếng trời) chép từ tầng dưới
        public int AddFloor(bool tum)
        {
            while (O.Levels.Count < E.Floors.Count) O.Levels.Add(new PgLevel());
            // Levels are padded to the floor count just before this, so HasTum sees aligned lists.
            bool withTum = HasTum();
            if (tum && withTum) { Bad("Nhà đã có tum."); return -1; }
            // The house is capped at 9 floors; both refusals happen before Push.
            if (E.Floors.Count >= 9) { Bad("Tối đa 9 tầng."); return -1; }
            Push();
            // A tum or a house without a tum appends on top; otherwise the floor goes just below
            // the tum. For example, with 3 floors whose top is a tum, at = 2 and the tum moves to
            // index 3.
            int at = tum || !withTum ? E.Floors.Count : E.Floors.Count - 1;   // ngay dưới tum: trước tum
            var fp = new PgFreeFloor();
            // The new floor copies from the floor below it, clamped to a valid index.
            int srcIdx = Math.Max(0, Math.Min(E.Floors.Count - 1, at - 1));
            // Only linked boxes are copied, each with a fresh Id but the same Link, so they join
            // the existing group on the new floor.
            if (E.Floors.Count > 0)
                foreach (PgBox b in E.Floors[srcIdx].Boxes.Where(q => q.Link != 0))
                {   // chép khối liên kết (thang/thang máy/giếng trời) — phòng KHÔNG chép
                    PgBox c = b.Clone();
                    c.Id = E.Next++;
                    fp.Boxes.Add(c);
                }
            E.Floors.Insert(at, fp);
            var lv = new PgLevel { Tum = tum };
            // The level is inserted at the same index so Levels stays parallel to Floors.
            O.Levels.Insert(at, lv);
            PlanGen.FreeRefit(E);
            // Say comes after Rebuild so FloorName reads the rebuilt titles; Changed has already
            // fired before the message is set.
            Rebuild(true);
            Say("Đã thêm " + FloorName(at) + (fp.Boxes.Count > 0 ? " (thang / thang máy / giếng trời theo tầng dưới)." : "."));
            return at;
        }

        public void RemoveFloor(int k)
        {
            // At least one floor must remain; the name is read before removal, while the index is
            // still valid.
            if (E.Floors.Count <= 1) { Bad("Nhà phải còn ít nhất 1 tầng."); return; }
            string n = FloorName(k);
            Push();
            E.Floors.RemoveAt(k);
            if (k < O.Levels.Count) O.Levels.RemoveAt(k);
            PlanGen.FreeRefit(E);
            Say("Đã bỏ " + n + ".");
            Rebuild(true);
        }

        // ---- nội thất: đồ đạc gắn với phòng, đi theo phòng ----

        public static bool Furnishable(PgBox b) { return b != null && !b.IsStair && PlanFurn.TypesFor(b.Kind).Length > 0; }

        // Ô trong lòng phòng của khối
        public void Room(int k, PgBox b, out double x0, out double y0, out double x1, out double y1) { RoomRect(k, b, out x0, out y0, out x1, out y1); }
        /// <summary>
        /// Places the item in the box's inner room rectangle and returns its centre, rotation and
        /// footprint.
        /// </summary>
        public void FurnPlace(int k, PgBox b, PgFurn f, out double cx, out double cy, out int rot, out double fx, out double fy)
        { double rx0, ry0, rx1, ry1; RoomRect(k, b, out rx0, out ry0, out rx1, out ry1); PlanFurn.Place(f, rx0, ry0, rx1, ry1, out cx, out cy, out rot, out fx, out fy); }

        /// <summary>
        /// Searches every box's furniture list; k is -1 and the result null when no box holds f.
        /// </summary>
        public PgBox FurnBox(PgFurn f, out int k)     // phòng/tầng chứa đồ đạc f (null nếu mồ côi)
        {
            for (k = 0; k < E.Floors.Count; k++)
                foreach (PgBox b in E.Floors[k].Boxes) if (b.Furn.Contains(f)) return b;
            k = -1;
            return null;
        }

        /// <summary>
        /// Copies the catalogue fields into a new item tagged with the room kind; position fields
        /// keep their defaults until SnapAt runs.
        /// </summary>
        static PgFurn NewFurn(PgFurnItem it, string cell)
        {
            return new PgFurn { Type = it.Type, Name = it.Name, Label = it.Label, Cell = cell, File = it.File,
                Block = it.Block, State = it.State, Props = it.Props, W = it.W, D = it.D, Tpl = it.Tpl };
        }

        /// <summary>
        /// For example, a depth of 450 gives 600, 800 gives 800 and 2000 gives 1200.
        /// </summary>
        static double SnapDist(PgFurn f)          // khoảng hít tường = chiều sâu đồ, kẹp 600..1200
        {
            return Math.Max(600, Math.Min(f.D, 1200));
        }

        // Phòng (cùng tầng) chứa điểm + nhận loại này — ưu tiên phòng nhỏ nhất
        public PgBox RoomFor(int k, double x, double y, string type)
        {
            // Non-stair boxes whose rectangle contains the point, boundary included, sorted from
            // smallest area.
            var rs = E.Floors[k].Boxes.Where(q => !q.IsStair && x >= q.X0 && x <= q.X1 && y >= q.Y0 && y <= q.Y1)
                                      .OrderBy(q => (q.X1 - q.X0) * (q.Y1 - q.Y0)).ToList();
            // The smallest room that accepts the type wins, so a small room that rejects the type
            // falls through to a larger one around it.
            return rs.FirstOrDefault(q => PlanFurn.TypesFor(q.Kind).Contains(type));
        }

        public PgFurn AddFurn(int k, PgBox b, PgFurnItem it, double x, double y)
        {
            // Checked before Push, so a rejected type leaves no undo entry.
            if (!PlanFurn.TypesFor(b.Kind).Contains(it.Type)) { Bad(PlanFurn.TypeLabel(it.Type) + " không đặt trong " + PlanGen.FreeName(b.Kind).ToLower() + "."); return null; }
            Push();
            PgFurn f = NewFurn(it, b.Kind);
            double x0, y0, x1, y1;
            RoomRect(k, b, out x0, out y0, out x1, out y1);
            // Không chỉ định chỗ: vào giữa phòng rồi hít tường gần nhất
            bool auto = double.IsNaN(x);
            if (auto) { x = (x0 + x1) / 2; y = (y0 + y1) / 2; }
            PlanFurn.SnapAt(f, x0, y0, x1, y1, x, y, auto ? 1e9 : SnapDist(f));
            b.Furn.Add(f);
            Say("Đã đặt " + f.Label + " " + M2(f.W) + " × " + M2(f.D) + " m — kéo để dời (tự tựa tường gần).");
            // Only types that have a chair type get chairs; when any are made, the message is
            // replaced with one counting them.
            string ct = PlanFurn.ChairType(f.Type);       // bàn ăn đặt 1 bộ ghế xung quanh
            PgFurnItem tpl = ct != null ? PlanFurn.PickChair(ct, FurnItems, b.Kind) : null;
            int made = tpl != null ? PlanFurn.Reseat(AllFurn(), b.Furn, f, tpl, x0, y0, x1, y1) : 0;
            if (made > 0) Say("Đã đặt " + f.Label + " + " + made + " " + PlanFurn.TypeLabel(ct).ToLower() +
                              " — dời / xoay / đổi mẫu bàn thì ghế xếp lại theo, xóa bàn thì xóa cả ghế.");
            Rebuild(true);
            return f;
        }

        // Khung xem trước đồ đạc thả tại điểm (x,y) mm trong phòng hợp loại (hít tường như khi thả thật).
        // Trả null nếu không có phòng hợp loại.
        public double[] FurnGhost(int k, PgFurn f, double x, double y)
        {
            // Preview only: it works on a clone of f and pushes nothing.
            PgBox b = RoomFor(k, x, y, f.Type);
            if (b == null) return null;
            var g = f.Clone();
            double x0, y0, x1, y1;
            RoomRect(k, b, out x0, out y0, out x1, out y1);
            PlanFurn.SnapAt(g, x0, y0, x1, y1, x, y, SnapDist(g));
            double cx, cy, sw, sd; int rot;
            PlanFurn.Place(g, x0, y0, x1, y1, out cx, out cy, out rot, out sw, out sd);
            // Rectangle as {x0, y0, x1, y1} in plan millimetres.
            return new[] { cx - sw / 2, cy - sd / 2, cx + sw / 2, cy + sd / 2 };
        }

        // Dời đồ đạc: bỏ ở phòng cũ, đặt vào phòng (cùng tầng) chứa điểm thả. copy = giữ bản gốc.
        // Bàn ăn: ghế xếp lại theo bàn.
        public PgFurn MoveFurn(int k, PgFurn f, double x, double y, bool copy)
        {
            // Only rooms on floor k are considered, and a refused drop is reported before Push.
            PgBox b = RoomFor(k, x, y, f.Type);
            if (b == null) { Bad("Thả " + f.Label + " vào trong một phòng hợp loại."); return null; }
            Push();
            // Read before f is removed, while its chairs can still be found.
            PgFurnItem spec = PlanFurn.ChairTemplate(AllFurn(), f);
            var nf = f.Clone();
            // A copy drops the group number so it is not paired with the original's chairs.
            if (copy) nf.Group = 0;
            // When moving, f is removed from every box, so the item leaves its old room even on
            // another floor.
            if (!copy) foreach (PgFreeFloor fl in E.Floors) foreach (PgBox q in fl.Boxes) q.Furn.RemoveAll(z => z == f);
            nf.Cell = b.Kind;
            double x0, y0, x1, y1;
            RoomRect(k, b, out x0, out y0, out x1, out y1);
            PlanFurn.SnapAt(nf, x0, y0, x1, y1, x, y, SnapDist(nf));
            b.Furn.Add(nf);
            // The captured chair template is passed only when copying; a move passes null.
            if (spec != null) PlanFurn.Reseat(AllFurn(), b.Furn, nf, copy ? spec : null, x0, y0, x1, y1);
            Say(nf.Label + (nf.Wall >= 0 ? " tựa tường." : " đặt tự do (xa tường)."));
            Rebuild(true);
            return nf;
        }

        public void RemoveFurn(PgFurn f)         // ghế cặp bàn bỏ theo
        {
            Push();
            foreach (PgFreeFloor fl in E.Floors) foreach (PgBox b in fl.Boxes) b.Furn.RemoveAll(z => z == f);
            // Lets PlanFurn drop the chairs tied to f after f itself is removed.
            PlanFurn.DropChairs(AllFurn(), f);
            Say("Đã xóa " + f.Label + ".");
            Rebuild(true);
        }

        /// <summary>
        /// Takes a snapshot of every box's furniture list on every floor, so PlanFurn can look up
        /// chair groups across the whole house.
        /// </summary>
        IEnumerable<List<PgFurn>> AllFurn() { return E.Floors.SelectMany(ff => ff.Boxes).Select(q => q.Furn).ToList(); }

        /// <summary>
        /// Does nothing for null input or for types that have no chair type.
        /// </summary>
        void Reseat(int k, PgBox b, PgFurn f)     // ghế cặp bàn f: đặt lại xung quanh chỗ BÀN hiện tại (nếu nó là bàn ăn)
        {
            if (f == null || b == null || PlanFurn.ChairType(f.Type) == null) return;
            double rx0, ry0, rx1, ry1;
            RoomRect(k, b, out rx0, out ry0, out rx1, out ry1);
            PlanFurn.Reseat(AllFurn(), b.Furn, f, null, rx0, ry0, rx1, ry1);
        }

        /// <summary>
        /// Turns the item 90° where it stands: its current centre is kept in U and V relative to
        /// the room corner, and Wall -1 frees it from any wall.
        /// </summary>
        public void RotateFurn(int k, PgBox b, PgFurn f)
        {
            double rx0, ry0, rx1, ry1;
            RoomRect(k, b, out rx0, out ry0, out rx1, out ry1);
            double cx, cy, sw, sd; int rot;
            PlanFurn.Place(f, rx0, ry0, rx1, ry1, out cx, out cy, out rot, out sw, out sd);
            Push(); f.Wall = -1; f.Rot = (rot + 90) % 360; f.U = cx - rx0; f.V = cy - ry0;   // giữ yên trên mặt bằng
            Reseat(k, b, f);
            Rebuild(true);
        }

        // Hít vào tường gần nhất trong phòng
        public void FurnToWall(int k, PgBox b, PgFurn f)
        {
            // Snaps from the item's current centre with a 1e9 distance, so the nearest wall is
            // always reached.
            double rx0, ry0, rx1, ry1;
            RoomRect(k, b, out rx0, out ry0, out rx1, out ry1);
            double cx, cy, sw, sd; int rot;
            PlanFurn.Place(f, rx0, ry0, rx1, ry1, out cx, out cy, out rot, out sw, out sd);
            Push();
            PlanFurn.SnapAt(f, rx0, ry0, rx1, ry1, cx, cy, 1e9);
            Reseat(k, b, f);
            Rebuild(true);
        }

        // Đặt bản sao cạnh đồ gốc: ưu tiên dọc theo cùng tường, không thì ra phía trước/sau
        public PgFurn CopyFurn(int k, PgBox b, PgFurn src)
        {
            // Places a copy next to src: along the same run first, then in front or behind; flag 1
            // marks a perpendicular candidate.
            PgFurn f = src.Clone();
            double rx0, ry0, rx1, ry1;
            RoomRect(k, b, out rx0, out ry0, out rx1, out ry1);
            double px, py, psw, psd; int prot;
            PlanFurn.Place(src, rx0, ry0, rx1, ry1, out px, out py, out prot, out psw, out psd);
            Push();
            // The copy is laid along X when bound to wall 0 or 2, or when free and turned 0 or
            // 180.
            bool horiz = f.Wall == 0 || f.Wall == 2 || (f.Wall < 0 && (prot == 0 || prot == 180));
            var others = new List<double[]>();
            // Footprints of every item already in the room, src included, used to reject
            // overlapping candidates.
            foreach (PgFurn o in b.Furn) { double cx, cy, sw, sd; int rot; PlanFurn.Place(o, rx0, ry0, rx1, ry1, out cx, out cy, out rot, out sw, out sd);
                others.Add(new[] { cx - sw / 2, cy - sd / 2, cx + sw / 2, cy + sd / 2 }); }
            // A candidate is free when its footprint stays inside the room and overlaps no
            // existing item, allowing 1 mm.
            Func<double, double, bool> free = (x, y) => x - psw / 2 >= rx0 - 1 && x + psw / 2 <= rx1 + 1
                && y - psd / 2 >= ry0 - 1 && y + psd / 2 <= ry1 + 1
                && !others.Any(r => x - psw / 2 < r[2] - 1 && x + psw / 2 > r[0] + 1 && y - psd / 2 < r[3] - 1 && y + psd / 2 > r[1] + 1);
            // For example, a 1200 mm wide source gives an X step of 1250.
            double gx = psw + 50, gy = psd + 50;             // khe 5cm giữa hai món
            var cand = horiz
                ? new[] { new[] { px + gx, py, 0.0 }, new[] { px - gx, py, 0.0 }, new[] { px, py + gy, 1.0 }, new[] { px, py - gy, 1.0 } }
                : new[] { new[] { px, py + gy, 0.0 }, new[] { px, py - gy, 0.0 }, new[] { px + gx, py, 1.0 }, new[] { px - gx, py, 1.0 } };
            // When no candidate is free, the first one is used anyway.
            double[] pick = cand.FirstOrDefault(q => free(q[0], q[1])) ?? cand[0];
            // A perpendicular candidate leaves the wall, so the copy becomes free-standing with
            // the source's rotation.
            if (pick[2] > 0) { f.Wall = -1; f.Rot = prot; }  // lệch khỏi tường ⇒ đặt tự do, giữ hướng của nguồn
            double nx = pick[0], ny = pick[1];
            f.U = nx - rx0; f.V = ny - ry0;
            var tpl = PlanFurn.ChairTemplate(AllFurn(), src);   // bàn ăn sao ⇒ ghế cũng sao theo
            // Group 0 keeps the copy from sharing the source's chairs; Reseat then gives it its
            // own set when the source had chairs.
            f.Group = 0;                                         // cặp mới riêng
            b.Furn.Add(f);
            if (tpl != null) PlanFurn.Reseat(AllFurn(), b.Furn, f, tpl, rx0, ry0, rx1, ry1);
            Say("Đã sao chép " + f.Label + ".");
            Rebuild(true);
            return f;
        }

        public void ChangeFurnModel(PgFurn f, PgFurnItem it)
        {
            Push();
            // Takes the catalogue fields but keeps position, rotation and group; chairs are then
            // laid out again around the new size.
            f.Name = it.Name; f.Label = it.Label; f.File = it.File; f.Block = it.Block;
            f.State = it.State; f.Props = it.Props; f.W = it.W; f.D = it.D; f.Tpl = it.Tpl;
            int k; PgBox b = FurnBox(f, out k);
            if (b != null) Reseat(k, b, f);
            Say("Đổi mẫu: " + f.Label + ".");
            Rebuild(true);
        }

        public void ResizeFurn(PgFurn f, double w, double d)
        {
            double x0, y0, x1, y1;
            // Fixed-size models are refused before Push.
            if (!PlanFurn.Sizable(f, out x0, out y0, out x1, out y1)) { Bad(f.Label + ": mẫu cố định kích thước — đổi mẫu khác."); return; }
            Push();
            PlanFurn.Resize(f, w, d);
            int k; PgBox b = FurnBox(f, out k);
            if (b != null) Reseat(k, b, f);
            Say(f.Label + ": " + M2(f.W) + " × " + M2(f.D) + " m.");
            Rebuild(true);
        }

        public void ClearFurn(PgBox b)
        {
            // Clears only this box's list; chairs elsewhere are not looked up here.
            Push(); b.Furn.Clear();
            Say("Đã xóa hết đồ trong phòng.");
            Rebuild(true);
        }

        // Kéo mép/góc đồ đạc → bản co giãn theo tay kéo (chưa ghi vào plan).
        // rect (ra): khung mới của bản đó.
        public PgFurn FurnResized(int k, PgBox b, PgFurn f, int edge, double x, double y, out double[] rect)
        {
            // Preview for a drag on an item's edge or corner: returns a resized clone and its
            // rectangle without touching the plan or undo.
            double rx0, ry0, rx1, ry1; RoomRect(k, b, out rx0, out ry0, out rx1, out ry1);
            double cx, cy, sw, sd; int rt;
            PlanFurn.Place(f, rx0, ry0, rx1, ry1, out cx, out cy, out rt, out sw, out sd);
            double fx0 = cx - sw / 2, fx1 = cx + sw / 2, fy0 = cy - sd / 2, fy1 = cy + sd / 2;
            // Same edge bits as for boxes, with a 100 mm minimum instead of 300.
            if ((edge & 1) != 0) fx0 = Math.Min(x, fx1 - 100);
            if ((edge & 2) != 0) fx1 = Math.Max(x, fx0 + 100);
            if ((edge & 4) != 0) fy0 = Math.Min(y, fy1 - 100);
            if ((edge & 8) != 0) fy1 = Math.Max(y, fy0 + 100);
            // When the model is turned 90° or 270°, its W runs along Y, so the target width comes
            // from the Y extent.
            bool horiz = rt == 90 || rt == 270;               // bounding theo phía ĐANG XOAY của mẫu
            double tw = horiz ? fy1 - fy0 : fx1 - fx0, td = horiz ? fx1 - fx0 : fy1 - fy0;
            var g = f.Clone();
            double kw, kd, kx, ky;
            // A sizable model is resized directly; otherwise the closest catalogue model of the
            // same type is taken by |ΔW| + |ΔD|, with ties going to the earlier list entry.
            if (PlanFurn.Sizable(g, out kw, out kd, out kx, out ky)) PlanFurn.Resize(g, tw, td);
            else
            {   // mẫu block: lấy mẫu cùng loại gần kích thước cần nhất
                List<PgFurnItem> its = FurnItemsOf(b.Kind);
                PgFurnItem near = its.Where(i => i.Type == g.Type)
                                     .OrderBy(i => Math.Abs(i.W - tw) + Math.Abs(i.D - td)).FirstOrDefault();
                if (near != null) { g.Name = near.Name; g.Label = near.Label; g.File = near.File; g.Block = near.Block;
                    g.State = near.State; g.Props = near.Props; g.W = near.W; g.D = near.D; g.Tpl = near.Tpl; }
            }
            // The edge opposite the drag stays fixed; for example, dragging the right edge with
            // fx0 = 1000 and a new width of 1500 puts the centre at 1750.
            double aw = horiz ? g.D : g.W, ad = horiz ? g.W : g.D;          // neo mép đối diện phía kéo
            double ax = (edge & 1) != 0 ? fx1 - aw / 2 : (edge & 2) != 0 ? fx0 + aw / 2 : cx;
            double ay = (edge & 4) != 0 ? fy1 - ad / 2 : (edge & 8) != 0 ? fy0 + ad / 2 : cy;
            g.U = ax - rx0; g.V = ay - ry0;
            double ox, oy, sx, sy;
            // The rectangle comes from the final placement, so it reflects the chosen model size.
            PlanFurn.Place(g, rx0, ry0, rx1, ry1, out ox, out oy, out rt, out sx, out sy);
            rect = new[] { ox - sx / 2, oy - sy / 2, ox + sx / 2, oy + sy / 2 };
            return g;
        }

        public void FurnResize(int k, PgBox b, PgFurn f, int edge, double x, double y)
        {
            double[] rect;
            PgFurn g = FurnResized(k, b, f, edge, x, y, out rect);
            // Returns early without Push when model, size and position all differ by 0.5 mm or
            // less.
            bool changed = g.Name != f.Name || Math.Abs(g.W - f.W) > .5 || Math.Abs(g.D - f.D) > .5;
            if (!changed && Math.Abs(g.U - f.U) < .5 && Math.Abs(g.V - f.V) < .5) return;
            Push();
            f.Name = g.Name; f.Label = g.Label; f.File = g.File; f.Block = g.Block;
            f.State = g.State; f.Props = g.Props; f.W = g.W; f.D = g.D; f.Tpl = g.Tpl;
            f.U = g.U; f.V = g.V;
            Reseat(k, b, f);
            double dw, dd, kx0, ky0;
            // The message adds "nearest size model" when the item is not freely sizable.
            Say(f.Label + ": " + M2(f.W) + " × " + M2(f.D) + " m" + (PlanFurn.Sizable(f, out dw, out dd, out kx0, out ky0) ? "." : " (mẫu cỡ gần nhất)."));
            Rebuild(true);
        }

        // ========================== CỬA ĐI / CỬA SỔ ==========================

        // Bề rộng chuẩn của module cửa (đọc từ bảng)
        public static double OpenWidth(string code)
        {
            // Column 3 of the module row is the standard width; unknown codes give 900.
            string[] m = PlanGen.FreeOpenModules.FirstOrDefault(q => q[0] == code);
            return m != null ? double.Parse(m[3], CI) : 900;
        }

        public static string OpenKind(string code)
        {
            string[] m = PlanGen.FreeOpenModules.FirstOrDefault(q => q[0] == code);
            // Column 2 is the opening kind; unknown codes give "CUA".
            return m != null ? m[2] : "CUA";
        }

        // Cửa dựng ở tầng k tại điểm chạm
        public PgOpen OpenAt(int k, double x, double y, double tol)
        {
            // Hit test on the built plan: within half the width along the wall and within half the
            // wall thickness plus tol across it; the first match is returned.
            if (P == null || k >= P.Floors.Count) return null;
            foreach (PgOpen q in P.Floors[k].Opens)
            {
                // Openings of kind "CUATM" are skipped and cannot be picked.
                if (q.Kind == "CUATM") continue;
                double half = q.Width / 2, across = q.WallT / 2 + tol;
                if (q.AlongX ? Math.Abs(x - q.X) <= half && Math.Abs(y - q.Y) <= across
                             : Math.Abs(y - q.Y) <= half && Math.Abs(x - q.X) <= across) return q;
            }
            return null;
        }

        // Cửa tự sửa của thiết kế: cửa dựng sẵn thì ẩn bản gốc và tạo bản tự sửa thay thế
        public PgFreeOpen OwnOpen(int k, PgOpen q)
        {
            // A built opening whose Tag is a PgFreeOpen is already user-owned and is returned as
            // it is.
            PgFreeOpen own = q.Tag as PgFreeOpen;
            if (own != null) return own;
            PgFreeFloor fl = E.Floors[k];
            // Otherwise the generated opening is hidden by recording X, Y and an orientation flag
            // in the floor's Hide list, and an equal user opening is added; callers call Push
            // first, so this is undone with the edit.
            fl.Hide.Add(new double[] { q.X, q.Y, q.AlongX ? 1 : 0 });
            var u = new PgFreeOpen { Kind = q.Kind, X = q.X, Y = q.Y, AlongX = q.AlongX,
                Width = q.Width, Into = q.Into == 0 ? 1 : q.Into, Hinge = q.Hinge == 0 ? -1 : q.Hinge };
            fl.Opens.Add(u);
            return u;
        }

        public PgFreeOpen AddOpen(int k, double x, double y, string code, double tol)
        {
            double sx = x, sy = y;
            // FreeWallAt returns the wall near the tap and the snapped point on it in sx, sy.
            PgWall w = P == null || k >= P.Floors.Count ? null : PlanGen.FreeWallAt(P.Floors[k], x, y, tol, out sx, out sy);
            if (w == null) { Bad("Chạm lên một bức tường để đặt cửa (đặt khối phòng trước, máy dựng tường theo cạnh khối)."); return null; }
            Push();
            bool along = w.AlongX;
            // The side of the wall that was tapped decides the swing: an offset of 0 or more gives
            // Into 1, a negative one gives -1.
            double across = along ? y - sy : x - sx;
            var u = new PgFreeOpen { Kind = OpenKind(code), X = sx, Y = sy, AlongX = along,
                Width = OpenWidth(code), Into = across >= 0 ? 1 : -1, Hinge = -1,
                Leaves = PlanGen.OpenModuleLeaves(code) };
            string mm = PlanGen.OpenModuleModel(code);
            // Model is set only when the module names one.
            if (mm != "") u.Model = mm;
            // Fitted against the built floor's walls before being added to E.
            PlanGen.FreeOpenFit(P.Floors[k], u);       // khớp cửa vào tường đang có
            E.Floors[k].Opens.Add(u);
            Say(PlanGen.FreeName(code) + " " + M2(OpenWidth(code)) + " m.");
            Rebuild(true);
            return u;
        }

        // Dời cửa: chuyển thành cửa tự sửa rồi đặt lên tường mới
        public PgFreeOpen MoveOpen(int k, PgOpen q, int kTo, double x, double y, double tol)
        {
            double sx = x, sy = y;
            PgWall w = P == null || kTo >= P.Floors.Count ? null : PlanGen.FreeWallAt(P.Floors[kTo], x, y, tol, out sx, out sy);
            if (w == null) { Bad("Thả cửa lên một bức tường."); return null; }
            Push();
            // Makes the opening user-owned on its original floor before any transfer.
            PgFreeOpen u = OwnOpen(k, q);
            if (kTo != k) { E.Floors[k].Opens.Remove(u); E.Floors[kTo].Opens.Add(u); }
            bool along = w.AlongX;
            double across = along ? y - sy : x - sx;
            // The swing side is recalculated only when the wall orientation changes; otherwise
            // Into is kept.
            if (u.AlongX != along) u.Into = across >= 0 ? 1 : -1;
            u.X = sx; u.Y = sy; u.AlongX = along;
            PlanGen.FreeOpenFit(P.Floors[kTo], u);     // khớp cửa vào tường mới
            // No message is set, so Note keeps its previous text.
            Rebuild(true);
            return u;
        }

        public void RemoveOpen(int k, PgOpen q)
        {
            PgFreeOpen u = q.Tag as PgFreeOpen;
            // Generated openings are ignored without Push.
            if (u == null) return;                     // chỉ xóa được cửa tự sửa
            Push();
            E.Floors[k].Opens.Remove(u);
            Say("Đã xóa " + PlanGen.FreeOpenTitle(q) + ".");
            Rebuild(true);
        }

        public PgFreeOpen OpenEdit(int k, PgOpen q, Action<PgFreeOpen> change)
        {
            Push();
            PgFreeOpen u = OwnOpen(k, q);
            // The old width, centre and wall span are read before change runs, so the nearer-gap
            // rule below can compare before and after.
            double oldW = u.Width, lo = 0, hi = 0, c0 = q.AlongX ? q.X : q.Y;
            bool span = P != null && k < P.Floors.Count && PlanGen.FreeOpenSpan(P.Floors[k], q, out lo, out hi);
            change(u);
            // Leaf count the opening will use, which sets the allowed width range.
            int lv = PlanGen.OpenLeaves(u.Kind, u.Width, u.Leaves, u.Model); // số cánh sẽ dùng
            double mn, mx, std;
            PlanGen.OpenWidthRange(u.Kind, lv, u.Model, out mn, out mx, out std);
            // A width outside the range by more than 0.5 mm is rounded and clamped into the range,
            // and the message gives that range.
            if (u.Width < mn - .5 || u.Width > mx + .5)            // kẹp bề rộng trong khoảng của block
            {
                double w = Math.Max(mn, Math.Min(mx, Math.Round(u.Width)));
                int[] cs = PlanGen.OpenLeafChoices(u.Kind, u.Model);
                Say(PlanGen.FreeOpenTitle(new PgOpen { Kind = u.Kind, Width = w, Leaves = u.Leaves, Model = u.Model })
                    + ": block thư viện rộng " + mn.ToString("0", CI) + "–" + mx.ToString("0", CI) + " mm — đã lấy " + w.ToString("0", CI)
                    + (u.Width > mx && cs.Length > 1 && lv < cs.Max() ? " (rộng hơn: chọn thêm số cánh)" : "") + ".");
                u.Width = w;
            }
            if (span && Math.Abs(u.Width - oldW) > .5)               // đổi bề rộng: giữ khoảng cách tới đầu tường gần hơn
            {
                double w = c0 - oldW / 2 - lo, w2 = hi - (c0 + oldW / 2);
                // For example, span 0..4000, centre 1000, old width 800: gaps 600 and 2600; a new
                // width of 1000 gives a centre of 0 + 600 + 500 = 1100. Gaps within 10 mm of each
                // other keep the centre.
                double nc = Math.Abs(w - w2) < 10 ? c0 : (w < w2 ? lo + w + u.Width / 2 : hi - w2 - u.Width / 2);
                if (q.AlongX) { u.X = nc; u.Y = q.Y; } else { u.Y = nc; u.X = q.X; }
            }
            Rebuild(true);
            return u;
        }

        public PgFreeOpen SetOpenModel(int k, PgOpen q, PgOpenModel m)
        {
            // Runs ApplyModel through OpenEdit, so the change gets a snapshot, user ownership and
            // width clamping.
            return OpenEdit(k, q, u => ApplyModel(u, m));
        }

        // Chọn mẫu cửa: bỏ cao/bậu đã chỉnh, đồng bộ số cánh với mẫu,
        // bề rộng ngoài khoảng của mẫu ⇒ về bề rộng chuẩn
        public static void ApplyModel(PgFreeOpen u, PgOpenModel m)
        {
            u.Model = m == null ? null : m.Code;
            // Height 0 and Sill -1 are the values SetOpenHeights also uses for "not set".
            u.Height = 0; u.Sill = -1;
            int lv = PlanGen.OpenLeaves(u.Kind, u.Width, u.Leaves, u.Model);
            // Leaves are synced only when a model is chosen; clearing the model keeps the current
            // value.
            if (m != null) u.Leaves = lv;
            double mn, mx, std;
            PlanGen.OpenWidthRange(u.Kind, lv, u.Model, out mn, out mx, out std);
            // Unlike OpenEdit, there is no 0.5 mm tolerance here: any width outside the range
            // becomes the standard width.
            if (u.Width < mn || u.Width > mx) u.Width = std;
        }

        public PgFreeOpen RotateOpen(int k, PgOpen q)
        {
            // Each call steps to the next of four swing states, so four calls return the opening
            // to its starting state.
            return OpenEdit(k, q, u =>
            {
                int h = u.Hinge == 0 ? -1 : u.Hinge;
                if (u.Into > 0 && h < 0) u.Hinge = 1;            // trong·bản lề trái → trong·bản lề phải
                else if (u.Into > 0) u.Into = -1;                // → ngoài·bản lề phải
                else if (h > 0) u.Hinge = -1;                    // ngoài·phải → ngoài·trái
                else u.Into = 1;                                 // → trong·trái
            });
        }

        public PgFreeOpen SetOpenHeights(int k, PgOpen q, double h, double s)
        {
            PgFreeOpen u = OpenEdit(k, q, z =>
            {
                // A height of 0 or less becomes 0 and a negative sill becomes -1.
                z.Height = h > 0 ? Math.Round(h) : 0;
                z.Sill = s >= 0 ? Math.Round(s) : -1;
            });
            // Reads the rebuilt opening so the check uses the height and sill that were actually
            // resolved.
            PgOpen cur = FindOpen(k, u);
            if (cur != null)
            {
                double fh = PlanGen.FreeFloorH(E, k), top = cur.Sill + cur.Height;
                // Warns when the top comes within 150 mm of the floor height; for example, floor
                // 3300 with sill 900 and height 2300 gives a top of 3200, which is above 3150.
                if (top > fh - 150) Bad(PlanGen.FreeOpenName(cur.Kind) + ": đỉnh cửa +" + M2(top) + " m sát / quá trần tầng (cao tầng " + M2(fh) + " m) — giảm cao cửa hoặc bậu.");
                else Say(PlanGen.FreeOpenName(cur.Kind) + ": cao " + M2(cur.Height) + " m" + (PlanGen.IsWindow(cur.Kind) ? ", bậu " + M2(cur.Sill) + " m" : "") + ", đỉnh +" + M2(top) + " m.");
            }
            return u;
        }

        public PgOpen FindOpen(int k, PgFreeOpen u)
        {
            // Finds the built opening whose Tag is this user opening, or null when nothing has
            // been built for that floor.
            return P != null && k >= 0 && k < P.Floors.Count && u != null
                ? P.Floors[k].Opens.FirstOrDefault(z => z.Tag == u) : null;
        }
    }
}
