/*
 * Implements the free-form floor-plan editing surface. Each refresh first lays out a row of
 * clickable tiles at the top, then draws every floor of the edited layout side by side below it at
 * a common scale. Mouse handling picks one gesture per press in a fixed priority: pending section
 * cut, tile, cut line, opening, furniture edge, furniture, box edge, box, empty floor. It stores
 * that gesture in `drag` plus a few per-kind hit fields, repaints a ghost while the mouse moves,
 * and commits on release through `ed.Ops` or `PlanGen`, followed by `ed.Rebuild`/`ed.UpdateUi`.
 * `Layout2` sets the scale and origin that `Pt`, `Rc` and `ToPlan` read, so it must run before any
 * coordinate conversion; `OnPaint`, `TileRect` and `Screen` each call it first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;


namespace TorvoLia
{
    /// <summary>Mặt bằng tự do: mỗi tầng là bộ khối mô-đun riêng; kéo mô-đun, cửa, mặt cắt, đồ nội thất từ hàng nút trên cùng thả vào tầng.</summary>
    class EdCanvas : Control
    {
        /// <summary>
        /// Owning editor. `E`, `P` and `O` are read through it, and every model change goes through
        /// its undo stack (`Push`/`PopUndo`/`Revert`), `ed.Ops` and `Rebuild`.
        /// </summary>
        readonly MbEditor ed;
        /// <summary>
        /// Pixel position of plan point (0, D) on floor 0, computed by `Layout2` so that all floors
        /// are centred in the area below the tile rows.
        /// </summary>
        float ox, oy;
        /// <summary>
        /// Floor count cached by `Layout2`; `ToPlan` and the floor loop in `OnPaint` use this copy,
        /// not `E.Floors.Count`.
        /// </summary>
        int nF;
        /// <summary>
        /// Furniture being resized by an edge drag, and which screen-space edge bits (see
        /// `FurnEdgeAt`) were grabbed.
        /// </summary>
        FHit fsz;
        int fszEdge;
        /// <summary>
        /// Clone of the furniture taken at mouse-down, so each resize step is computed from the
        /// original size rather than from the previous step.
        /// </summary>
        PgFurn fsz0;
        CHit chover;
        CHit cdrag;
        /// <summary>
        /// Section-cut code waiting for a placement click; while non-null, a left click places or
        /// cancels the cut, and mouse moves only update the ghost line.
        /// </summary>
        internal string PendingCut;
        /// <summary>
        /// Current gesture. It is set in `OnMouseDown` and reset to `None` at the start of
        /// `OnMouseUp`, before the gesture is committed.
        /// </summary>
        Drag drag;
        string dragU;
        /// <summary>
        /// Latest mouse position during a drag or pending cut; ghosts and the floating `Label` are
        /// drawn from it.
        /// </summary>
        PointF dragAt;
        PointF downAt;
        /// <summary>
        /// Becomes true once the pointer has travelled more than 4 px (Manhattan distance) from
        /// `downAt`. This separates a click, which selects or opens a panel, from a drag, which
        /// moves or resizes.
        /// </summary>
        bool dragMoved;
        BHit dBox;
        int dEdge;
        /// <summary>
        /// Plan coordinates of the press point. Box moves pass `x - dX`, `y - dY`, so a box moves
        /// by the mouse delta instead of jumping to the cursor.
        /// </summary>
        double dX, dY;
        BHit hover;
        FHit fhover;
        FHit fdrag;
        PgFurnItem dragItem;
        OHit ohover;
        OHit odrag;
        /// <summary>
        /// Room currently open for furniture placement. When non-null, the tile row shows that
        /// room's furniture items instead of the modules.
        /// </summary>
        internal Sel Room;

        /// <summary>
        /// Tile rectangles with their codes, rebuilt on every `Layout2`. Codes are a module code,
        /// "BACK", or "F#" plus an index into `fitems`.
        /// </summary>
        readonly List<KeyValuePair<RectangleF, string>> tiles = new List<KeyValuePair<RectangleF, string>>();
        /// <summary>
        /// Group caption rectangles; they are drawn but take no clicks.
        /// </summary>
        readonly List<KeyValuePair<RectangleF, string>> capts = new List<KeyValuePair<RectangleF, string>>();
        /// <summary>
        /// Pixels per millimetre; the 5 px and 8 px tolerances elsewhere are turned into mm by
        /// dividing by it.
        /// </summary>
        float sc = 1f;
        readonly double gap = 1500;                          // khoảng cách giữa hai tầng trên mặt bằng (mm)
        /// <summary>
        /// Single context menu, cleared and refilled by `ContextAt` for each right click.
        /// </summary>
        readonly ContextMenuStrip menu = new ContextMenuStrip();
        /// <summary>
        /// Furniture items for the open room; an "F#i" tile refers to `fitems[i]`.
        /// </summary>
        List<PgFurnItem> fitems = new List<PgFurnItem>();

        /// <summary>Mô-đun ngoài nhà (nhóm «NGOÀI NHÀ» trên hàng nút).</summary>
        static readonly HashSet<string> OutsideCodes = new HashSet<string> { "XE", "GARA", "BAL", "STHUONG", "PHOI", "SAN", "SANSAU", "HIEN" };

        /// <summary>
        /// Turns on user painting with double buffering. `ResizeRedraw` repaints on every size
        /// change, which also reruns `Layout2`.
        /// </summary>
        public EdCanvas(MbEditor e)
        {
            ed = e;

            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.UserPaint, true);
        }

        /// <summary>
        /// Edited free layout, the built plan derived from it (it can be null or have fewer floors,
        /// so callers check `k &lt; P.Floors.Count`), and the options. `O` is null whenever there
        /// is no edit.
        /// </summary>
        PgFree E { get { return ed.Edit; } }
        PgPlan P { get { return ed.Built; } }
        PgOpt O { get { return E == null ? (PgOpt)null : E.O; } }

        /// <summary>
        /// Rebuilds the tile rows and computes `sc`, `ox`, `oy`. Tiles wrap to a new row when they
        /// would pass the right edge, and each group caption starts a new row. The floor area then
        /// fills what is left below the tiles.
        /// </summary>
        void Layout2(Graphics g)
        {
            tiles.Clear();
            capts.Clear();
            bool inRoom = Room != null && PlanSym.Loaded;
            // Rows are 46 px tall only in room mode with symbols loaded, which leaves room for a
            // symbol above the label; `OnPaint` draws the symbol only when a tile is taller than
            // 30 px.
            float pad = 4, x = pad, y = pad, h = inRoom ? 46 : 22;
            List<KeyValuePair<string, string>> all = new List<KeyValuePair<string, string>>();
            // 1) BACK + đồ nội thất của phòng đang mở
            if (Room != null)
            {
                all.Add(new KeyValuePair<string, string>("BACK", "◀ Mô-đun"));
                for (int i = 0; i < fitems.Count; i++) all.Add(new KeyValuePair<string, string>("F#" + i, fitems[i].Label));
            }
            // 2) Mô-đun theo nhóm: PHÒNG · NGOÀI NHÀ · THANG · LÕI · CỬA
            else
            {
                // Grouping key: 2 for 'T' followed by a digit, "TM" or "GT"; 1 for codes in
                // `OutsideCodes`; 0 otherwise. `&&` binds tighter than `||`, so "T5" and "GT" both
                // give 2.
                Func<string, int> grp = c =>
                    c.Length == 2 && c[0] == 'T' && char.IsDigit(c[1]) || c == "TM" || c == "GT" ? 2
                    : OutsideCodes.Contains(c) ? 1 : 0;
                string[] nm = { "PHÒNG", "NGOÀI NHÀ", "THANG · LÕI", "CỬA" };
                // Groups 0–2 filter `FreeModules` by the key; group 3 lists every entry of
                // `FreeOpenModules`. Each group is preceded by a "#" caption entry.
                for (int gi = 0; gi < 4; gi++)
                {
                    all.Add(new KeyValuePair<string, string>("#" + nm[gi], nm[gi]));
                    if (gi == 3) foreach (string[] q in PlanGen.FreeOpenModules) all.Add(new KeyValuePair<string, string>(q[0], q[1]));
                    else foreach (string[] q in PlanGen.FreeModules.Where(z => grp(z[0]) == gi)) all.Add(new KeyValuePair<string, string>(q[0], q[1]));
                }
            }
            for (int i = 0; i < all.Count; i++)
            {
                bool hd = all[i].Key.StartsWith("#");
                if (hd)
                {
                    // Every caption after the first starts a fresh row.
                    if (tiles.Count > 0 || capts.Count > 0) { x = pad; y += h + 3; }
                    capts.Add(new KeyValuePair<RectangleF, string>(new RectangleF(x, y, 92, h), all[i].Value));
                    x += 95; continue;
                }
                float w = TextRenderer.MeasureText(all[i].Value, EdTheme.FS).Width + 12;
                if (inRoom) w = Math.Max(w, 64);
                // After a wrap in module mode the new row is indented 95 px so it lines up after
                // the caption column. Room mode has no captions, so it starts at the pad.
                if (x + w > Width - 4) { x = pad + (capts.Count > 0 && Room == null ? 95 : 0); y += h + 3; }
                tiles.Add(new KeyValuePair<RectangleF, string>(new RectangleF(x, y, w, h), all[i].Key));
                x += w + 3;
            }
            float top = y + h + 8;
            if (O == null) return;
            nF = E.Floors.Count;
            // The extra 900 mm below each floor leaves space for axis bubbles and the floor title,
            // which are drawn at negative y.
            double rw = O.W, rh = O.D + 900;                 // +chú giải bên dưới
            // Total plan width. For example, 3 floors of W = 5000 mm with the 1500 mm gap give
            // 3·5000 + 2·1500 = 18000 mm.
            double cw = nF * rw + (nF - 1) * gap, ch = rh;
            float mg = 10;
            float pw = Math.Max(10, Width - 2 * mg), ph = Math.Max(10, Height - top - 2 * mg);
            // Uniform scale that fits both directions. With pw = 900 px and cw = 18000 mm, sc =
            // 0.05 px/mm unless the height is tighter.
            sc = (float)Math.Min(pw / cw, ph / ch);
            ox = mg + (float)(pw - cw * sc) / 2f;
            oy = top + mg + (float)(ph - ch * sc) / 2f;
        }

        /// <summary>
        /// Floor k is shifted right by k·(W + gap), and y is flipped because plan y grows upward.
        /// With sc = 0.05, D = 10000 and W = 5000, the point (0, 0) on floor 1 lands at (ox + 325,
        /// oy + 500).
        /// </summary>
        PointF Pt(int k, double x, double y)
        {
            return new PointF(ox + (float)((k * (O.W + gap) + x) * sc), oy + (float)((O.D - y) * sc));
        }
        /// <summary>
        /// Uses (x0, y1) as the screen top-left and (x1, y0) as the bottom-right, so width and
        /// height are positive when x1 &gt; x0 and y1 &gt; y0.
        /// </summary>
        RectangleF Rc(int k, double x0, double y0, double x1, double y1)
        {
            PointF a = Pt(k, x0, y1), b = Pt(k, x1, y0);
            return new RectangleF(a.X, a.Y, b.X - a.X, b.Y - a.Y);
        }

        /// <summary>Đổi điểm trên cửa sổ ra toạ độ CẢ NHÀ: tầng nào + toạ độ.</summary>
        bool ToPlan(Point m, out int k, out double x, out double y)
        {
            // Inverse of `Pt`. A floor owns its width plus half a gap on each side, and y is not
            // bounded. A point exactly on a shared band edge goes to the lower index because the
            // loop stops at the first match. Example with W = 5000, gap = 1500: floor 0 spans
            // −750..5750 mm and floor 1 spans 5750..12250 mm.
            k = -1; x = y = 0;
            if (O == null || sc <= 0) return false;
            double wx = (m.X - ox) / sc, wy = O.D - (m.Y - oy) / sc;
            for (int i = 0; i < nF; i++)
            {
                double o0 = i * (O.W + gap);
                if (wx >= o0 - gap / 2 && wx <= o0 + O.W + gap / 2) { k = i; x = wx - o0; y = wy; return true; }
            }
            return false;
        }
        /// <summary>
        /// Label for a tile code. A stale "F#" index beyond `fitems` yields an empty label rather
        /// than throwing.
        /// </summary>
        string TileText(string code)
        {
            if (code == "BACK") return "◀ Mô-đun";
            if (code.StartsWith("F#"))
            {
                int i = int.Parse(code.Substring(2));
                if (i >= fitems.Count) return "";
                return fitems[i].Label;
            }
            return PlanGen.FreeName(code);
        }

        /// <summary>Diện tích khối (mm²).</summary>
        static double Area(PgBox b) { return (b.X1 - b.X0) * (b.Y1 - b.Y0); }

        /// <summary>Khối dưới điểm trỏ: thang / tum được ưu tiên, rồi KHỐI NHỎ HƠN thắng.</summary>
        internal BHit BoxAt(Point m)
        {
            // Containment is inclusive on all four sides, so a point on a shared wall line matches
            // both boxes. Stairs and "TM" sort first, then the smallest area wins, which lets a
            // small box sitting inside a large one be picked.
            int k; double x, y;
            if (E == null || !ToPlan(m, out k, out x, out y)) return null;
            PgBox b = E.Floors[k].Boxes
                .Where(q => x >= q.X0 && x <= q.X1 && y >= q.Y0 && y <= q.Y1)
                .OrderBy(q => q.IsStair || q.Kind == "TM" ? 0 : 1)
                .ThenBy(q => Area(q))
                .FirstOrDefault();
            return b != null ? new BHit { Floor = k, B = b } : null;
        }

        /// <summary>Mép của khối nằm dưới chuột (vùng 5 px): bit 1 = trái, 2 = phải, 4 = dưới (y nhỏ), 8 = trên. 0 = không gần mép.</summary>
        BHit EdgeAt(Point m, out int edge)
        {
            // `tol` is 5 px in mm; at sc = 0.05 that is 100 mm. Near a corner two bits are set:
            // for example 1|4 = 5 means left and low-y, which is the screen bottom-left.
            edge = 0;
            int k; double x, y;
            if (E == null || !ToPlan(m, out k, out x, out y)) return null;
            double tol = 5f / sc;
            BHit best = null;
            double bestD = double.MaxValue;
            foreach (PgBox b in E.Floors[k].Boxes)
            {
                // Only boxes whose rectangle grown by `tol` contains the point are considered; `d`
                // is the distance to the nearest edge found.
                if (x < b.X0 - tol || x > b.X1 + tol || y < b.Y0 - tol || y > b.Y1 + tol) continue;
                int e = 0;
                double d = double.MaxValue;
                if (Math.Abs(x - b.X0) <= tol) { e |= 1; d = Math.Min(d, Math.Abs(x - b.X0)); }
                if (Math.Abs(x - b.X1) <= tol) { e |= 2; d = Math.Min(d, Math.Abs(x - b.X1)); }
                if (Math.Abs(y - b.Y0) <= tol) { e |= 4; d = Math.Min(d, Math.Abs(y - b.Y0)); }
                if (Math.Abs(y - b.Y1) <= tol) { e |= 8; d = Math.Min(d, Math.Abs(y - b.Y1)); }
                if (e == 0) continue;
                d += Area(b) * 1e-12;                                     // cùng khoảng cách: khối nhỏ hơn thắng
                if (hover != null && hover.B == b) d -= tol;              // khối đang trỏ được ưu tiên
                if (d < bestD) { bestD = d; best = new BHit { Floor = k, B = b }; edge = e; }
            }
            return best;
        }

        /// <summary>Ô phòng của mặt bằng đã dựng ứng với một khối.</summary>
        PgCell CellOf(int k, PgBox b)
        {
            if (P != null && k < P.Floors.Count) return P.Floors[k].Cells.FirstOrDefault(c => c.Slot == b.Id);
            return null;
        }

        /// <summary>Lòng phòng của một khối: theo ô đã dựng, chưa dựng thì tính từ khối.</summary>
        void RoomRect(int k, PgBox b, out double x0, out double y0, out double x1, out double y1)
        {
            // Prefers the built cell's inner rectangle (`NX0`…), which reflects built walls;
            // otherwise `FreeInner` derives one from the box and the options.
            PgCell c = CellOf(k, b);
            if (c != null) { x0 = c.NX0; y0 = c.NY0; x1 = c.NX1; y1 = c.NY1; return; }
            PlanGen.FreeInner(b, O, out x0, out y0, out x1, out y1);
        }

        void Target(int k, PgBox b, double x, double y, bool move, out double x0, out double y0, out double x1, out double y1)
        {
            // Delegates the ghost or target rectangle to `ed.Ops.Target`. It passes the
            // press-relative origin, the raw mouse point, the grabbed edges and an 8 px snap
            // distance in mm.
            ed.Ops.Target(k, b, x - dX, y - dY, x, y, move, dEdge, 8f / sc, out x0, out y0, out x1, out y1);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Paint order: layout, captions, tiles, an empty-state message, floors, then ghosts
            // for the current gesture, then the stair info panel. Later items draw on top of
            // earlier ones.
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(EdTheme.Bg);
            Layout2(g);
            foreach (KeyValuePair<RectangleF, string> c in capts)
                TextRenderer.DrawText(g, c.Value, EdTheme.FB, Rectangle.Round(c.Key), EdTheme.Dim, TextFormatFlags.VerticalCenter);
            foreach (KeyValuePair<RectangleF, string> t in tiles)
            {
                bool furn = t.Value.StartsWith("F#"), back = t.Value == "BACK";
                // Fill colour: translucent accent for BACK, a fixed brown for furniture, and the
                // module colour from `EdTheme.Mod` otherwise.
                using (SolidBrush tb = new SolidBrush(back ? Color.FromArgb(120, EdTheme.Accent) : furn ? Color.FromArgb(110, 150, 120, 90) : EdTheme.Mod(t.Value)))
                    g.FillRectangle(tb, t.Key);
                using (Pen tp = new Pen(Color.FromArgb(120, EdTheme.Dim)))
                    g.DrawRectangle(tp, t.Key.X, t.Key.Y, t.Key.Width, t.Key.Height);
                RectangleF tr = t.Key;
                if (furn && tr.Height > 30)
                {
                    // ký hiệu đồ nội thất trên tile, chữ bên dưới
                    int j = int.Parse(t.Value.Substring(2));
                    PgFurnItem it = j < fitems.Count ? fitems[j] : null;
                    // Builds a temporary `PgFurn` from the item only so that `PlanSym` can choose
                    // and size its symbol.
                    PgFurn pf = it == null ? null : new PgFurn { Type = it.Type, Block = it.Block, State = it.State, Props = it.Props, W = it.W, D = it.D };
                    PlanSymSample smp = PlanSym.Pick(pf);
                    if (smp != null)
                    {
                        float ix = tr.X + tr.Width / 2f, iy = tr.Y + 14f;
                        // Scale that fits the symbol into the tile width minus 10 px and 22 px of
                        // height; the symbol is centred and its top sits 14 px below the tile top.
                        float s = (float)Math.Min((tr.Width - 10f) / pf.W, 22.0 / pf.D);
                        DrawSym(g, (x, y) => new PointF(ix + (float)x * s, iy - (float)y * s), PlanSym.Paths(smp, pf.W, pf.D, 0, 0, 0));
                    }
                    // The label area is moved 26 px down, below the symbol.
                    tr = new RectangleF(tr.X, tr.Y + 26, tr.Width, tr.Height - 26);
                }
                TextRenderer.DrawText(g, TileText(t.Value), EdTheme.FS, Rectangle.Round(tr), EdTheme.Fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }

            if (E == null)
            {
                // The hint text starts 10 px under the last tile, or at 40 px if there are none.
                Rectangle er = new Rectangle(0, tiles.Count > 0 ? (int)tiles.Last().Key.Bottom + 10 : 40, Width, Height);
                TextRenderer.DrawText(g, "Chưa có bố trí.\n\"Bắt đầu trống\": mọi tầng trống — kéo mô-đun thả vào.\n\"Từ phương án máy\": sửa tự do phương án đang xem.",
                    EdTheme.F, er, EdTheme.Dim, TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
                return;
            }

            // Label font grows with zoom but is clamped to 6.5–9 pt; at sc = 0.03, for example,
            // 0.03·260 = 7.8 pt.
            using (Font fsm = new Font(EdTheme.F.FontFamily, Math.Max(6.5f, Math.Min(9f, sc * 260f))))
                for (int k = 0; k < nF; k++) DrawFloor(g, k, fsm);

            // bóng khối đang dời / co giãn + kích thước
            if (drag == Drag.Move || drag == Drag.Size)
            {
                int mk; double mx, my;
                // The move/resize ghost appears only after the drag threshold and only while the
                // mouse is over a floor.
                if (dragMoved && dBox != null && ToPlan(Point.Round(dragAt), out mk, out mx, out my))
                {
                    // An unlinked box being moved follows the mouse to another floor. Linked boxes
                    // (`Link != 0`) and resizes stay on the box's own floor.
                    int tk = drag == Drag.Move && dBox.B.Link == 0 ? mk : dBox.Floor;
                    double x0, y0, x1, y1;
                    Target(tk, dBox.B, mx, my, drag == Drag.Move, out x0, out y0, out x1, out y1);
                    RectangleF r = Rc(tk, x0, y0, x1, y1);
                    using (SolidBrush gb = new SolidBrush(Color.FromArgb(60, EdTheme.Accent))) g.FillRectangle(gb, r);
                    using (Pen gp = new Pen(EdTheme.Accent, 2) { DashStyle = DashStyle.Dash }) g.DrawRectangle(gp, r.X, r.Y, r.Width, r.Height);
                    // Size tag in metres, e.g. 3600 × 4200 mm shows "3.60 × 4.20".
                    Tag(g, (x1 - x0) / 1000, (y1 - y0) / 1000, r);
                }
            }

            // bóng cửa: bám vào tường gần nhất
            if (drag == Drag.New && IsOpenCode(dragU) || drag == Drag.Open && dragMoved && odrag != null)
            {
                int wk; double px, py;
                // Snapping needs the built plan's walls, so there is no ghost rectangle before a
                // build or on a floor the plan lacks; the label is still drawn.
                if (ToPlan(Point.Round(dragAt), out wk, out px, out py) && P != null && wk < P.Floors.Count)
                {
                    double ow = drag == Drag.Open ? odrag.Q.Width : OpenWidth(dragU), wx, wy;
                    // Search radius is 20 px plus 200 mm, the same radius `AddOpen` and `MoveOpen`
                    // use, so the ghost appears where the drop will land.
                    PgWall wl = PlanGen.FreeWallAt(P.Floors[wk], px, py, 20 / sc + 200, out wx, out wy);
                    if (wl != null)
                    {
                        // The ghost is as long as the opening width and as thick as the wall plus
                        // 60 mm on each face.
                        double band = wl.T / 2 + 60;
                        RectangleF r = wl.AlongX ? Rc(wk, wx - ow / 2, wy - band, wx + ow / 2, wy + band)
                                                 : Rc(wk, wx - band, wy - ow / 2, wx + band, wy + ow / 2);
                        using (SolidBrush gb = new SolidBrush(Color.FromArgb(150, EdTheme.Accent))) g.FillRectangle(gb, r);
                    }
                }
                Label(g, drag == Drag.Open ? PlanGen.FreeOpenTitle(odrag.Q) : PlanGen.FreeName(dragU),
                    EdTheme.Mod(drag == Drag.Open ? (PlanGen.IsWindow(odrag.Q.Kind) ? "OW" : "OD") : dragU));
            }

            // bóng mặt cắt: qua mọi tầng
            if (drag == Drag.New && IsCutCode(dragU) || drag == Drag.Cut && dragMoved && cdrag != null || drag == Drag.None && PendingCut != null)
            {
                // Direction comes from the dragged cut itself, or from the code being placed or
                // dragged: only "MCD" runs along Y.
                bool ay = drag == Drag.Cut ? cdrag.C.AlongY : (drag == Drag.None ? PendingCut : dragU) == "MCD";
                int ck; double cx, cy;
                // The cut line is drawn on every floor at the same plan position, extended 600 mm
                // beyond the house on both ends.
                if (ToPlan(Point.Round(dragAt), out ck, out cx, out cy))
                    using (Pen cp = new Pen(Color.FromArgb(255, 160, 60), 2f) { DashStyle = DashStyle.Dash })
                        for (int i = 0; i < E.Floors.Count; i++)
                            g.DrawLine(cp, ay ? Pt(i, cx, -600) : Pt(i, -600, cy), ay ? Pt(i, cx, O.D + 600) : Pt(i, O.W + 600, cy));
                Label(g, drag == Drag.Cut ? "Mặt cắt " + cdrag.C.Title : PlanGen.FreeName(drag == Drag.None ? PendingCut : dragU), Color.FromArgb(255, 160, 60));
            }

            // bóng khối mới theo kích thước mặc định của mô-đun
            if (drag == Drag.New && !IsOpenCode(dragU) && !IsCutCode(dragU))
            {
                int nk; double nx, ny;
                if (ToPlan(Point.Round(dragAt), out nk, out nx, out ny))
                {
                    // The default footprint comes from columns 2 and 3 of the module row. If the
                    // code is unknown or the width is not positive, 2400 × 3600 mm is used.
                    string[] md = PlanGen.FreeModules.FirstOrDefault(q => q[0] == dragU);
                    double w = md != null ? double.Parse(md[2], CultureInfo.InvariantCulture) : 0;
                    double d = md != null ? double.Parse(md[3], CultureInfo.InvariantCulture) : 0;
                    if (w <= 0) { w = 2400; d = 3600; }
                    RectangleF r = Rc(nk, nx - w / 2, ny - d / 2, nx + w / 2, ny + d / 2);
                    using (SolidBrush gb = new SolidBrush(Color.FromArgb(60, EdTheme.Accent))) g.FillRectangle(gb, r);
                    using (Pen gp = new Pen(EdTheme.Accent, 2) { DashStyle = DashStyle.Dash }) g.DrawRectangle(gp, r.X, r.Y, r.Width, r.Height);
                }
                Label(g, PlanGen.FreeName(dragU), EdTheme.Mod(dragU));
            }

            // bóng đồ nội thất
            if ((drag == Drag.NewFurn || drag == Drag.Furn && dragMoved) && (dragItem != null || fdrag != null))
            {
                int fk; PgBox fb;
                // `GhostAt` returns null when no room under the cursor accepts the type; then only
                // the floating label is drawn.
                PgFurn gf = GhostAt(Point.Round(dragAt), out fk, out fb);
                if (gf != null)
                {
                    double rx0, ry0, rx1, ry1, fx, fy, fw, fd;
                    int rot;
                    RoomRect(fk, fb, out rx0, out ry0, out rx1, out ry1);
                    // `Place` converts the snapped furniture into a centre, rotation and footprint
                    // inside the room rectangle, as for real furniture.
                    PlanFurn.Place(gf, rx0, ry0, rx1, ry1, out fx, out fy, out rot, out fw, out fd);
                    RectangleF r = Rc(fk, fx - fw / 2, fy - fd / 2, fx + fw / 2, fy + fd / 2);
                    using (SolidBrush gb = new SolidBrush(Color.FromArgb(90, EdTheme.Accent))) g.FillRectangle(gb, r);
                    using (Pen gp = new Pen(EdTheme.Accent, 2)) g.DrawRectangle(gp, r.X, r.Y, r.Width, r.Height);
                }
                Label(g, dragItem != null ? dragItem.Label : fdrag.F.Label, Color.FromArgb(220, 150, 120, 90));
            }

            // thông số thang đang trỏ / đang kéo (góc dưới trái)
            BHit stairHit = drag == Drag.None ? hover : dBox;
            if (stairHit != null && stairHit.B.IsStair)
            {
                string st = PlanGen.FreeStairText(stairHit.B, E) + (drag == Drag.None ? "   (chuột phải: kiểu / xoay / đảo chiều · R xoay · kéo cạnh co giãn)" : "");
                Size sz = TextRenderer.MeasureText(st, EdTheme.FS);
                Rectangle r = new Rectangle(8, Height - sz.Height - 8, sz.Width + 10, sz.Height + 4);
                using (SolidBrush pb = new SolidBrush(Color.FromArgb(230, EdTheme.Panel))) g.FillRectangle(pb, r);
                TextRenderer.DrawText(g, st, EdTheme.FS, r, EdTheme.Fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>Nhãn đi theo chuột khi kéo.</summary>
        void Label(Graphics g, string nm, Color c)
        {
            // Label box 10 px right of and 6 px below the cursor, so it does not hide the drop
            // point.
            Size s = TextRenderer.MeasureText(nm, EdTheme.FB);
            RectangleF r = new RectangleF(dragAt.X + 10, dragAt.Y + 6, s.Width + 8, s.Height + 4);
            using (SolidBrush b = new SolidBrush(Color.FromArgb(220, c))) g.FillRectangle(b, r);
            TextRenderer.DrawText(g, nm, EdTheme.FB, Rectangle.Round(r), EdTheme.Fg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>Nhãn kích thước (m) phía trên một khối.</summary>
        new void Tag(Graphics g, double w, double h, RectangleF r)
        {
            string t = w.ToString("0.00", CultureInfo.InvariantCulture) + " × " + h.ToString("0.00", CultureInfo.InvariantCulture);
            Size s = TextRenderer.MeasureText(t, EdTheme.FS);
            RectangleF c = new RectangleF(r.X + (r.Width - s.Width) / 2f - 3, r.Y - s.Height - 4, s.Width + 6, s.Height + 2);
            using (SolidBrush b = new SolidBrush(Color.FromArgb(230, EdTheme.Accent))) g.FillRectangle(b, c);
            TextRenderer.DrawText(g, t, EdTheme.FS, Rectangle.Round(c), Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>Vẽ một tầng: khối, lô đất, tường, cửa, thang, đồ nội thất, nhãn phòng, lưới cột, chồng lấn, mặt cắt, tên tầng.</summary>
        void DrawFloor(Graphics g, int k, Font fsm)
        {
            // Draw order sets the layering: boxes, lot hatch, walls, openings, stair lines,
            // furniture, labels, hover outline, then grid, overlaps, cuts and title.
            PgFreeFloor a = E.Floors[k];
            // `b` is null until the plan is built for this floor; walls, openings and stairs are
            // then skipped.
            PgFloor b = P != null && k < P.Floors.Count ? P.Floors[k] : null;
            using (Pen pl = new Pen(Color.FromArgb(140, EdTheme.Dim)) { DashStyle = DashStyle.Dash })
            { RectangleF r = Rc(k, 0, 0, O.W, O.D); g.DrawRectangle(pl, r.X, r.Y, r.Width, r.Height); }

            // khối: thang / tum vẽ sau, khối lớn trước
            foreach (PgBox q in a.Boxes.OrderBy(z => z.IsStair || z.Kind == "TM" ? 1 : 0).ThenByDescending(z => Area(z)))
                using (SolidBrush bb = new SolidBrush(EdTheme.Mod(q.Kind))) g.FillRectangle(bb, Rc(k, q.X0, q.Y0, q.X1, q.Y1));
            // Built cells flagged `Under` are painted over the boxes with their own kind colour.
            if (b != null)
                foreach (PgCell c in b.Cells.Where(z => z.Under))
                    using (SolidBrush bb = new SolidBrush(EdTheme.Mod(c.Kind))) g.FillRectangle(bb, Rc(k, c.X0, c.Y0, c.X1, c.Y1));

            // lô đất: gạch chéo phần ngoài lô, viền đứt khối lấn ra ngoài
            List<double[]> lot = ed.GetLot != null ? ed.GetLot() : null;
            if (lot != null && lot.Count >= 3)
            {
                PointF[] lp = lot.Select(q => Pt(k, q[0], q[1])).ToArray();
                // With `FillMode.Alternate`, the floor rectangle plus the lot polygon hatches only
                // the area inside one but not both, i.e. the plan area outside the lot.
                using (GraphicsPath gp = new GraphicsPath(FillMode.Alternate))
                {
                    gp.AddRectangle(Rc(k, 0, 0, O.W, O.D));
                    gp.AddPolygon(lp);
                    using (HatchBrush hb = new HatchBrush(HatchStyle.WideUpwardDiagonal, Color.FromArgb(170, 210, 80, 70), Color.FromArgb(120, 25, 25, 28)))
                        g.FillPath(hb, gp);
                }
                using (Pen pl = new Pen(Color.FromArgb(240, 240, 110, 80), 2f)) g.DrawPolygon(pl, lp);
                // A box gets a dashed red outline if any of its four corners fails
                // `PlanLot.Inside` with tolerance argument 50.
                using (Pen pl = new Pen(Color.FromArgb(235, 90, 80), 2f) { DashStyle = DashStyle.Dash })
                    foreach (PgBox q in a.Boxes.Where(z => !PlanLot.Inside(lot, z.X0, z.Y0, 50) || !PlanLot.Inside(lot, z.X1, z.Y0, 50)
                                                        || !PlanLot.Inside(lot, z.X1, z.Y1, 50) || !PlanLot.Inside(lot, z.X0, z.Y1, 50)))
                    { RectangleF r = Rc(k, q.X0, q.Y0, q.X1, q.Y1); g.DrawRectangle(pl, r.X, r.Y, r.Width, r.Height); }
            }

            if (b != null)
            {
                using (SolidBrush wb = new SolidBrush(EdTheme.Wall))
                using (SolidBrush lb = new SolidBrush(Color.FromArgb(140, EdTheme.Wall)))
                    foreach (PgWall w in b.Walls) g.FillRectangle(w.Low ? lb : wb, Rc(k, w.X0, w.Y0, w.X1, w.Y1));

                using (SolidBrush gb = new SolidBrush(EdTheme.Bg))
                using (Pen dp = new Pen(Color.FromArgb(230, 130, 80), 1f))
                using (Pen wp = new Pen(Color.FromArgb(90, 170, 255), 1.5f))
                    foreach (PgOpen q in b.Opens)
                    {
                        // The opening rectangle is the wall thickness plus 5 mm on each face.
                        // Filling it with the background colour cuts the gap into the wall drawn
                        // just before.
                        double half = q.Width / 2, band = q.WallT / 2 + 5;
                        RectangleF r = q.AlongX ? Rc(k, q.X - half, q.Y - band, q.X + half, q.Y + band)
                                                : Rc(k, q.X - band, q.Y - half, q.X + band, q.Y + half);
                        g.FillRectangle(gb, r);
                        // An opening counts as selected when it shares a non-null `Tag` reference
                        // with `ed.PickQ` on this floor.
                        bool picked = ed.PickQ != null && ed.PickFloor == k && ed.PickQ.Tag != null && q.Tag == ed.PickQ.Tag;
                        if (q.Kind == "SO" || q.Kind == "SOWC")
                        {
                            // cửa sổ: khung + đường chia cánh
                            g.DrawRectangle(wp, r.X, r.Y, r.Width, r.Height);
                            int n = PlanGen.OpenLeaves(q);
                            // Leaf dividers are placed at equal fractions of the width. For
                            // example, width 1200 mm with 3 leaves gives dividers at −200 and +200
                            // mm from the centre.
                            for (int i = 1; i < n; i++)
                            {
                                double t = -half + i * q.Width / n;
                                if (q.AlongX) g.DrawLine(wp, Pt(k, q.X + t, q.Y - band), Pt(k, q.X + t, q.Y + band));
                                else g.DrawLine(wp, Pt(k, q.X - band, q.Y + t), Pt(k, q.X + band, q.Y + t));
                            }
                        }
                        else
                        {
                            // cửa đi: nét cánh mở về phía Into
                            int into = q.Into == 0 ? 1 : q.Into;
                            foreach (double[] sg in PlanGen.OpenLeafSegs(q))
                            {
                                double x0, y0, x1, y1;
                                if (q.AlongX) { x0 = q.X + sg[0]; y0 = q.Y + into * q.WallT / 2; x1 = x0; y1 = y0 + into * sg[1]; }
                                else { y0 = q.Y + sg[0]; x0 = q.X + into * q.WallT / 2; y1 = y0; x1 = x0 + into * sg[1]; }
                                g.DrawLine(dp, Pt(k, x0, y0), Pt(k, x1, y1));
                            }
                            if (PlanGen.OpenPanels(q))
                            {
                                int n = PlanGen.OpenLeaves(q);
                                // Panel doors always show dividers: 1 leaf is drawn as 2 panels
                                // and 0 (unset) as 4.
                                if (n < 2) n = n == 1 ? 2 : 4;
                                for (int i = 1; i < n; i++)
                                {
                                    double t = -half + i * q.Width / n;
                                    if (q.AlongX) g.DrawLine(dp, Pt(k, q.X + t, q.Y - band), Pt(k, q.X + t, q.Y + band));
                                    else g.DrawLine(dp, Pt(k, q.X - band, q.Y + t), Pt(k, q.X + band, q.Y + t));
                                }
                            }
                            g.DrawRectangle(dp, r.X, r.Y, r.Width, r.Height);
                        }
                        if (picked)
                            using (Pen ap = new Pen(EdTheme.Accent, 2f)) g.DrawRectangle(ap, r.X - 2, r.Y - 2, r.Width + 4, r.Height + 4);
                    }

                using (Pen sp = new Pen(Color.FromArgb(140, 160, 210), 0.9f))
                    foreach (PgStair st in new[] { b.Stair }.Concat(b.Stairs).Where(z => z != null && z.Lines != null))
                        foreach (double[] ln in st.Lines) g.DrawLine(sp, Pt(k, ln[0], ln[1]), Pt(k, ln[2], ln[3]));
            }

            // đồ nội thất
            foreach (PgBox q in a.Boxes.Where(z => z.Furn.Count > 0))
            {
                double rx0, ry0, rx1, ry1;
                RoomRect(k, q, out rx0, out ry0, out rx1, out ry1);
                foreach (PgFurn f in q.Furn)
                {
                    // The loop uses the room's inner rectangle, so furniture positions follow
                    // built walls once a plan exists.
                    if (drag == Drag.Furn && dragMoved && fdrag != null && fdrag.F == f) continue;   // món đang kéo: chỉ vẽ bóng
                    double fx, fy, fw, fd;
                    int rot;
                    PlanFurn.Place(f, rx0, ry0, rx1, ry1, out fx, out fy, out rot, out fw, out fd);
                    RectangleF r = Rc(k, fx - fw / 2, fy - fd / 2, fx + fw / 2, fy + fd / 2);
                    bool hot = fhover != null && fhover.F == f;
                    // With symbols loaded, the symbol replaces the filled rectangle, and hover is
                    // shown by an outline only.
                    List<PlanSymPath> sym = PlanSym.Loaded ? PlanSym.Paths(f, fx, fy, rot) : null;
                    if (sym != null)
                    {
                        DrawSym(g, (x, y) => Pt(k, x, y), sym);
                        if (hot) using (Pen ap = new Pen(EdTheme.Accent, 2f)) g.DrawRectangle(ap, r.X, r.Y, r.Width, r.Height);
                        continue;
                    }
                    // The L-shaped kitchen type is drawn as a polygon; all other types use the
                    // footprint rectangle.
                    PointF[] lp = f.Type == "TUBEP_L" ? LPoly(k, f, fx, fy, rot) : null;
                    using (SolidBrush fb = new SolidBrush(hot ? Color.FromArgb(150, EdTheme.Accent) : Color.FromArgb(EdTheme.Dark ? 150 : 110, 150, 120, 90)))
                    {
                        if (lp != null) g.FillPolygon(fb, lp); else g.FillRectangle(fb, r);
                    }
                    using (Pen op = new Pen(EdTheme.Fg, 1f))
                    {
                        if (lp != null) g.DrawPolygon(op, lp); else g.DrawRectangle(op, r.X, r.Y, r.Width, r.Height);
                    }
                    using (Pen bp = new Pen(EdTheme.Fg, 2.5f))                   // nét đậm theo hướng đặt
                    {
                        // A heavy line marks the back side by rotation on screen: 0 → top, 180 →
                        // bottom, 90 → left, any other value → right.
                        if (rot == 0) g.DrawLine(bp, r.Left, r.Top, r.Right, r.Top);
                        else if (rot == 180) g.DrawLine(bp, r.Left, r.Bottom, r.Right, r.Bottom);
                        else if (rot == 90) g.DrawLine(bp, r.Left, r.Top, r.Left, r.Bottom);
                        else g.DrawLine(bp, r.Right, r.Top, r.Right, r.Bottom);
                    }
                    // The label is drawn only when the footprint is larger than 26 × 11 px.
                    if (r.Width > 26 && r.Height > 11)
                        TextRenderer.DrawText(g, f.Label, fsm, Rectangle.Round(r), EdTheme.Fg,
                            TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                }
            }

            if (b != null && ohover != null && ohover.Floor == k && drag == Drag.None)
                using (Pen pl = new Pen(EdTheme.Accent, 2.5f)) g.DrawRectangle(pl, ohover.R.X, ohover.R.Y, ohover.R.Width, ohover.R.Height);

            // nhãn phòng: tên + kích thước (+ diện tích)
            foreach (PgBox q in a.Boxes)
            {
                RectangleF r = Rc(k, q.X0, q.Y0, q.X1, q.Y1);
                // Boxes smaller than 22 × 14 px on screen get no label.
                if (r.Width < 22 || r.Height < 14) continue;
                PgCell c = CellOf(k, q);
                string wh = ((q.X1 - q.X0) / 1000).ToString("0.0#", CultureInfo.InvariantCulture) + " × " + ((q.Y1 - q.Y0) / 1000).ToString("0.0#", CultureInfo.InvariantCulture);
                // A built cell with an empty name, on a box that is not a stair and has no
                // furniture, is labelled as a merged secondary part; it is labelled only when
                // taller than 30 px.
                if (c != null && !q.IsStair && c.Name == "" && q.Furn.Count == 0)
                {
                    // ô phụ của phòng gộp
                    if (r.Height > 30)
                        TextRenderer.DrawText(g, "(gộp)\n" + wh, fsm, Rectangle.Round(r), EdTheme.Dim,
                            TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                    continue;
                }
                string nm = q.IsStair ? "Thang" : c != null && !string.IsNullOrEmpty(c.Name) ? c.Name : PlanGen.FreeName(q.Kind);
                // Lines are added by height: the name always, dimensions above 30 px, and area
                // (cell `Area + Extra`, m²) above 44 px when a non-stair cell exists.
                string txt = nm + (r.Height > 30
                    ? "\n" + wh + (c == null || q.IsStair || r.Height <= 44 ? "" : "\n" + (c.Area + c.Extra).ToString("0.0", CultureInfo.InvariantCulture) + " m²")
                    : "");
                // Rooms with furniture and stairs get only a small name in the corner, so the
                // label does not cover the drawing.
                if (q.Furn.Count > 0 || q.IsStair)
                    TextRenderer.DrawText(g, nm, fsm, Rectangle.Round(r), EdTheme.Dim, TextFormatFlags.EndEllipsis);
                else
                    TextRenderer.DrawText(g, txt, fsm, Rectangle.Round(r), Flg("label") ? EdTheme.Fg : EdTheme.Dim,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            }

            if (hover != null && hover.Floor == k && drag == Drag.None)
                using (Pen pl = new Pen(EdTheme.Accent, 1.8f))
                { RectangleF r = Rc(k, hover.B.X0, hover.B.Y0, hover.B.X1, hover.B.Y1); g.DrawRectangle(pl, r.X, r.Y, r.Width, r.Height); }

            // Grid and overlaps are drawn last so that axes, clash hatching, cuts and selection
            // outlines stay on top.
            DrawGrid(g, k);
            DrawOverlaps(g, k);
        }

        /// <summary>Lưới cột: đường trục, vòng tên trục và cột; mờ đi khi tắt chữ trục.</summary>
        void DrawGrid(Graphics g, int k)
        {
            // Skipped when the grid is absent or switched off. The `axes` flag only changes
            // transparency, so the grid stays faintly visible when it is off.
            if (E == null || E.Grid == null || !E.Grid.On) return;
            PgGrid gr = E.Grid;
            // Axis lines start 650 mm (−900 + 250) before the house and end 250 mm past it; the
            // name bubbles sit at −900 mm.
            double big = 900;                                                          // đường lưới kéo ra mỗi phía so với nhà
            bool txt = Flg("axes");
            using (Pen pl = new Pen(Color.FromArgb(txt ? 170 : 60, 220, 90, 90), 1f) { DashStyle = DashStyle.DashDot })
            using (Pen tk = new Pen(Color.FromArgb(txt ? 255 : 90, 220, 90, 90), 1f))
            using (SolidBrush bb = new SolidBrush(Color.FromArgb(235, 200, 205, 215)))
            using (Font ft = new Font(EdTheme.F.FontFamily, 7f))
            {
                // Axis bubble: a 7 px radius circle with the axis name centred in it, drawn with
                // the pen's brush.
                Action<double, double, string> ring = (bx, by, nm) =>
                {
                    PointF c = Pt(k, bx, by);
                    float r = 7;
                    g.DrawEllipse(tk, c.X - r, c.Y - r, r * 2, r * 2);
                    SizeF s = g.MeasureString(nm, ft);
                    g.DrawString(nm, ft, tk.Brush ?? Brushes.Red, c.X - s.Width / 2, c.Y - s.Height / 2);
                };
                for (int i = 0; i < gr.Xs.Count; i++) { double x = gr.Xs[i]; PointF a = Pt(k, x, -big + 250), b = Pt(k, x, O.D + 250); g.DrawLine(pl, a, b); ring(x, -big, PgGrid.AxName(true, i)); }
                for (int i = 0; i < gr.Ys.Count; i++) { double y = gr.Ys[i]; PointF a = Pt(k, -big + 250, y), b = Pt(k, O.W + 250, y); g.DrawLine(pl, a, b); ring(-big, y, PgGrid.AxName(false, i)); }
                // Column footprints for this floor come from `FreeGridCols`; they are light-filled
                // with a black outline.
                foreach (PgCol q in PlanGen.FreeGridCols(E, k))
                {
                    RectangleF r = Rc(k, q.X0, q.Y0, q.X1, q.Y1);
                    g.FillRectangle(bb, r); g.DrawRectangle(Pens.Black, r.X, r.Y, r.Width, r.Height);
                }
            }
        }

        void DrawOverlaps(Graphics g, int k)
        {
            // Besides overlaps, draws cuts, lock marks, the picked box, the open room and the
            // floor title, in that order, so later ones sit on top.
            if (E == null) return;
            PgFreeFloor ff = E.Floors[k];
            PgFloor pf = P != null && k < P.Floors.Count ? P.Floors[k] : null;
            List<PgBox[]> pairs = PlanGen.FreeOverlaps(E, k);
            if (pairs.Count > 0)
            {
                using (HatchBrush hb = new HatchBrush(HatchStyle.WideUpwardDiagonal, Color.FromArgb(200, 235, 80, 70), Color.FromArgb(60, 235, 80, 70)))
                using (Pen pl = new Pen(Color.FromArgb(240, 90, 80), 2) { DashStyle = DashStyle.Dash })
                    foreach (PgBox[] pr in pairs)
                    {
                        PgBox a = pr[0], b = pr[1];
                        // Hatches the intersection of each overlapping pair (max of the lows, min
                        // of the highs), then outlines both boxes dashed.
                        g.FillRectangle(hb, Rc(k, Math.Max(a.X0, b.X0), Math.Max(a.Y0, b.Y0), Math.Min(a.X1, b.X1), Math.Min(a.Y1, b.Y1)));
                        foreach (PgBox o in pr) { RectangleF r = Rc(k, o.X0, o.Y0, o.X1, o.Y1); g.DrawRectangle(pl, r.X, r.Y, r.Width, r.Height); }
                    }
            }
            DrawCuts(g, k);
            foreach (PgBox q in ff.Boxes.Where(z => z.Lock))                               // cố định: dấu khoá
            {
                RectangleF r = Rc(k, q.X0, q.Y0, q.X1, q.Y1);
                float kx = r.Right - 15, ky = r.Y + 4;
                // Lock icon near the box's top-right corner: a half-ellipse shackle over an 11 × 8
                // px body.
                using (Pen pl = new Pen(EdTheme.Accent, 1.6f)) using (SolidBrush bb = new SolidBrush(EdTheme.Accent)) { g.DrawArc(pl, kx + 2, ky, 7, 8, 180, 180); g.FillRectangle(bb, kx, ky + 5, 11, 8); }
            }

            // khối đang chọn (viền đứt) và phòng đang mở đồ nội thất (viền đậm)
            PgBox pk = ed.Picked();
            if (pk != null && ed.PickFloor == k)
            {
                using (Pen pl = new Pen(EdTheme.Accent, 2) { DashStyle = DashStyle.Dash })
                { RectangleF r = Rc(k, pk.X0, pk.Y0, pk.X1, pk.Y1); g.DrawRectangle(pl, r.X - 2, r.Y - 2, r.Width + 4, r.Height + 4); }
            }
            if (Room != null && Room.Floor == k)
            {
                PgBox sel = ff.Boxes.FirstOrDefault(q => q.Id == Room.Box);
                if (sel != null) using (Pen pl = new Pen(EdTheme.Accent, 3)) { RectangleF r = Rc(k, sel.X0, sel.Y0, sel.X1, sel.Y1); g.DrawRectangle(pl, r.X, r.Y, r.Width, r.Height); }
            }

            // tên tầng + độ cao (góc dưới trái, kiểu tên tờ vẽ)
            PointF tp = Pt(k, 0, -150);
            // The floor title comes from the built plan with the "MẶT BẰNG " prefix removed, or
            // "TẦNG n" before the plan is built.
            string fttl = pf != null ? pf.Title.Replace("MẶT BẰNG ", "") : "TẦNG " + (k + 1);
            if (E != null)
            {
                double fz = PlanGen.FreeFloorZ(E, k), fh = PlanGen.FreeFloorH(E, k);
                // Level in metres: z = 3300 prints "+3.300" and 0 prints "±0.000", followed by the
                // storey height to two decimals.
                fttl += "   " + (fz != 0 ? "+" + (fz / 1000).ToString("0.000", CultureInfo.InvariantCulture) : "±0.000") + " · cao " + (fh / 1000).ToString("0.00", CultureInfo.InvariantCulture) + " m";
                // When a whole level is picked, the floor rectangle gets a dashed outline 4 px
                // outside it.
                if (ed.PickLv && ed.PickFloor == k)
                {
                    using (Pen pl = new Pen(EdTheme.Accent, 2) { DashStyle = DashStyle.Dash })
                    { RectangleF r = Rc(k, 0, 0, O.W, O.D); g.DrawRectangle(pl, r.X - 4, r.Y - 4, r.Width + 8, r.Height + 8); }
                }
            }
            TextRenderer.DrawText(g, fttl, EdTheme.FB, new Point((int)tp.X, (int)tp.Y), EdTheme.Dim);
        }

        /// <summary>Toạ độ một tile trên hàng nút.</summary>
        internal RectangleF TileRect(string code)
        {
            // Reruns the layout on a temporary `Graphics` so the result matches the current size
            // even between paints; returns `Empty` if the code has no tile.
            using (Graphics g = CreateGraphics()) Layout2(g);
            foreach (KeyValuePair<RectangleF, string> t in tiles) if (t.Value == code) return t.Key;
            return RectangleF.Empty;
        }
        internal Point Screen(int floor, double x, double y)
        {
            // Converts a plan point to pixels after a fresh layout; the Sim methods below use it
            // to aim simulated mouse events.
            using (Graphics g = CreateGraphics()) Layout2(g);
            PointF p = Pt(floor, x, y);
            return Point.Round(p);
        }
        /// <summary>Mô phỏng thao tác CHUỘT — chung một cửa OnMouseDown/Move/Up như chuột thật.</summary>
        internal void SimDown(Point m, bool right)
        {
            // `right` true routes to the context menu; otherwise it is a left press with one
            // click.
            OnMouseDown(new MouseEventArgs(right ? System.Windows.Forms.MouseButtons.Right : System.Windows.Forms.MouseButtons.Left, 1, m.X, m.Y, 0));
        }
        internal void SimMove(Point m)
        {
            // The button is irrelevant here because `OnMouseMove` only reads the location.
            OnMouseMove(new MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 0, m.X, m.Y, 0));
        }
        internal void SimUp(Point m)
        {
            OnMouseUp(new MouseEventArgs(System.Windows.Forms.MouseButtons.Left, 1, m.X, m.Y, 0));
        }

        /// <summary>Menu ngữ cảnh của mặt bằng.</summary>
        internal ContextMenuStrip Menu { get { return menu; } }
        /// <summary>
        /// Returns the first tile containing the point, or null; captions are never hit.
        /// </summary>
        string TileAt(Point m)
        {
            foreach (KeyValuePair<RectangleF, string> t in tiles)
                if (t.Key.Contains(m)) return t.Value;
            return null;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Takes focus so that Delete, R and Esc reach the handlers for the hovered item.
            Focus();
            // Every press restarts the drag threshold measured from this point.
            downAt = e.Location; dragMoved = false;

            // chuột phải luôn là MENU — không kéo/thả gì
            if (e.Button == MouseButtons.Right) { ContextAt(e.Location); return; }

            if (e.Button != MouseButtons.Left) return;
            // đang chèn mặt cắt: bấm vào mặt bằng để ĐẶT (phòng cắt đi qua đó)
            if (PendingCut != null)
            {
                // The code is copied first because `EndCut` clears `PendingCut`. Clicking a floor
                // places the cut; clicking anywhere else cancels it with a note.
                string cPend = PendingCut;
                int cK; double cx, cy;
                if (E != null && ToPlan(e.Location, out cK, out cx, out cy) && cK >= 0 && cK < E.Floors.Count)
                { EndCut(false); AddCut(cx, cy, cPend); }
                else EndCut(true);
                return;
            }

            // hàng nút trên cùng
            string tl = TileAt(e.Location);
            if (tl == "BACK") { SelectRoom(null); return; }
            int fi;
            if (tl != null && tl.StartsWith("F#"))
            { fi = int.Parse(tl.Substring(2)); if (fi < fitems.Count) { drag = Drag.NewFurn; dragItem = fitems[fi]; dragAt = e.Location; } return; }
            if (tl != null)
            {
                // Pressing a module tile with no layout yet starts a blank one, so the drop has a
                // target.
                if (E == null) ed.StartBlank();                  // chưa có bố trí → tự bắt đầu trống
                drag = Drag.New; dragU = tl; dragAt = e.Location; return;
            }
            if (E == null) return;

            // thứ tự bắt: mặt cắt → cửa → cạnh đồ → đồ → mép khối → khối
            CHit chHit = CutAt(e.Location);
            if (chHit != null) { drag = Drag.Cut; cdrag = chHit; dragAt = e.Location; return; }
            OHit oh0 = OpenAt(e.Location);
            if (oh0 != null) { drag = Drag.Open; odrag = oh0; dragAt = e.Location; return; }
            int fEdge; FHit fsz1 = FurnEdgeAt(e.Location, out fEdge);
            // Undo snapshot is taken before resizing because `FurnResizeTo` changes the live item
            // on every move; `OnMouseUp` drops the snapshot if nothing moved.
            if (fsz1 != null) { ed.Push(); drag = Drag.FSize; fsz = fsz1; fszEdge = fEdge; fsz0 = fsz1.F.Clone(); dragAt = e.Location; return; }  // co giãn đồ đạc: kéo cạnh — ưu tiên hơn viền phòng
            // đồ nội thất (trên phòng): bắt trước vùng phòng
            FHit fh = FurnAt(e.Location);
            if (fh != null) { drag = Drag.Furn; fdrag = fh; dragAt = e.Location; return; }
            int k; double x, y;
            bool inFloor = ToPlan(e.Location, out k, out x, out y);
            // Stored even when the press is outside a floor; `ToPlan` then leaves them at 0.
            dX = x; dY = y;
            int edge;
            BHit eh = EdgeAt(e.Location, out edge);
            // Edges of locked boxes are not resizable; the press falls through to `BoxAt` and
            // starts a move gesture instead.
            if (eh != null && !eh.B.Lock) { drag = Drag.Size; dBox = eh; dEdge = edge; dragAt = e.Location; return; }
            BHit bh = BoxAt(e.Location);
            if (bh != null) { drag = Drag.Move; dBox = bh; dragAt = e.Location; return; }
            // bấm vùng TRỐNG của một tầng: chọn tầng đó
            if (inFloor && k >= 0 && k < E.Floors.Count) { ed.PickLevel(k); ed.Note = ed.LevelText(k); ed.Rebuild(false); } else ed.Pick(-1, null);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Example: 3 px right and 2 px down is 5 > 4, so the gesture becomes a drag. Once set
            // it stays set until the next press.
            if (Math.Abs(e.X - downAt.X) + Math.Abs(e.Y - downAt.Y) > 4) dragMoved = true;
            // Furniture resize updates the model live on each move after the threshold, so the
            // normal furniture drawing acts as its ghost.
            if (drag == Drag.FSize) { if (dragMoved) FurnResizeTo(e.Location); dragAt = e.Location; Invalidate(); return; }
            if (drag != Drag.None) { dragAt = e.Location; Invalidate(); return; }

            // chèn mặt cắt: không trỏ thứ khác, chỉ vẽ bóng đường cắt
            if (PendingCut != null) { dragAt = e.Location; Invalidate(); return; }

            // mặt cắt: bắt TRƯỚC viền phòng/cửa — khớp với OnMouseDown
            CHit chn = CutAt(e.Location);
            // Repaints only when the hovered cut changes, not on every mouse move.
            if ((chn == null) != (chover == null) || chn != null && chover != null && chn.C != chover.C) { chover = chn; Invalidate(); }
            // A cut along Y is a vertical screen line, so it gets a left-right cursor. Box hover
            // is cleared so only one thing looks active.
            if (chn != null) { Cursor = chn.C.AlongY ? Cursors.SizeWE : Cursors.SizeNS; if (hover != null) { hover = null; Invalidate(); } return; }

            OHit ohn = OpenAt(e.Location);
            if ((ohn == null) != (ohover == null) || ohn != null && ohover != null && ohn.Q != ohover.Q) { ohover = ohn; Invalidate(); }
            if (ohn != null) { Cursor = Cursors.SizeAll; if (hover != null) { hover = null; Invalidate(); } return; }

            // đồ nội thất: kéo cạnh đồ → đổi kích thước — bắt TRƯỚC vùng trong
            int fEH; FHit fsHit = FurnEdgeAt(e.Location, out fEH);
            if (fsHit != null)
            {
                if (fhover == null || fhover.F != fsHit.F) { fhover = fsHit; Invalidate(); }
                // Bits 1|2 (left/right) give a horizontal resize cursor; otherwise the cursor is
                // vertical.
                Cursor = (fEH & 3) != 0 ? Cursors.SizeWE : Cursors.SizeNS; return;
            }
            // đồ nội thất trỏ (phòng trên)
            FHit fhn = FurnAt(e.Location);
            if ((fhn == null) != (fhover == null) || fhn != null && fhover != null && fhn.F != fhover.F) { fhover = fhn; Invalidate(); }
            if (fhn != null) { Cursor = Cursors.SizeAll; return; }

            // cập nhật vùng trỏ + trỏ chuột
            int edge;
            BHit he = EdgeAt(e.Location, out edge);
            BHit bt = BoxAt(e.Location);
            // đã cố định: mép không co giãn được
            if (he != null && he.B.Lock) he = null;
            // tile hoặc khối đã cố định: bàn tay
            Cursor = TileAt(e.Location) != null ? Cursors.Hand
                : bt != null && bt.B.Lock ? Cursors.Hand
                : he != null
                    ? ((edge & 3) != 0 && (edge & 12) != 0 ? (edge == 5 || edge == 10 ? Cursors.SizeNESW : Cursors.SizeNWSE)
                        : ((edge & 3) != 0 ? Cursors.SizeWE : Cursors.SizeNS))
                    : (bt != null ? Cursors.SizeAll : Cursors.Default);
            if ((bt == null) != (hover == null) || bt != null && hover != null && bt.B != hover.B)
            {
                hover = bt; Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Hovers are cleared only while idle, so an active drag keeps its target when the
            // pointer leaves the control.
            if (drag == Drag.None && (hover != null || fhover != null || ohover != null)) { hover = null; fhover = null; ohover = null; Invalidate(); }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // `drag` is reset before anything else, so every early return below still leaves the
            // control idle with the default cursor.
            Drag was = drag;
            drag = Drag.None;
            Cursor = Cursors.Default;
            if (E == null) { Invalidate(); return; }

            int k; double x, y;
            bool inFloor = ToPlan(e.Location, out k, out x, out y);
            if (was == Drag.New)
            {
                // A drop outside all floors adds nothing.
                if (!inFloor) { Invalidate(); return; }
                if (IsOpenCode(dragU)) { AddOpen(k, x, y, dragU); return; }   // cửa: theo tường, không đè phòng
                if (IsCutCode(dragU)) { AddCut(x, y, dragU); return; }        // mặt cắt: thêm tại chỗ thả
                // Snapshot before `FreeAdd`. On failure the snapshot is reverted with `FreeAddWhy`
                // as the message, or popped silently when there is no reason.
                ed.Push();
                PgBox nb = PlanGen.FreeAdd(E, k, dragU, x, y);
                if (nb == null)                                   // không thêm được: báo lý do, hoặc bỏ ảnh chụp
                {
                    if (PlanGen.FreeAddWhy != null) { ed.Revert(PlanGen.FreeAddWhy); return; }
                    ed.PopUndo(); Invalidate(); return;
                }
                // Stairs and linked boxes are created on every floor, so the note says so.
                if (nb.IsStair) ed.Note = PlanGen.FreeStairText(nb, E) + " — thang có ở mọi tầng, cùng chỗ.";
                else if (nb.Link != 0) ed.Note = PlanGen.FreeName(dragU) + ": có ở mọi tầng, cùng chỗ.";   // khối liên kết
                ed.Rebuild(true);
            }
            else if (was == Drag.Move)
            {
                // A click without movement selects the box. It also opens it for furniture if its
                // kind accepts any furniture type, and otherwise closes the open room.
                if (!dragMoved) { if (dBox != null && PlanFurn.TypesFor(dBox.B.Kind).Length > 0) SelectRoom(new Sel { Floor = dBox.Floor, Box = dBox.B.Id, Cell = dBox.B.Kind }); else SelectRoom(null); if (dBox != null) ed.Pick(dBox.Floor, dBox.B); dBox = null; return; }
                if (inFloor && dBox != null) MoveBox(dBox, k, x, y);
                dBox = null;
            }
            else if (was == Drag.Size)
            {
                // A resize without movement changes nothing.
                if (dragMoved) { if (inFloor && dBox != null) ResizeBox(dBox, x, y); }
                dBox = null;
            }
            else if (was == Drag.NewFurn)
            {
                DropFurn(e.Location, dragItem, null);
                dragItem = null;
            }
            else if (was == Drag.Furn)
            {
                if (dragMoved) DropFurn(e.Location, null, fdrag);
                fdrag = null;
            }
            else if (was == Drag.FSize)
            {
                // The resize is committed with a final step, chairs are re-placed around the
                // resized item, and the plan is rebuilt into history.
                if (dragMoved) { FurnResizeTo(e.Location); if (fsz != null) Reseat(fsz.Floor, fsz.B, fsz.F, null); ed.Rebuild(true); }
                else ed.PopUndo();                                                       // chỉ bấm: bỏ ảnh chụp undo
                fsz = null; fsz0 = null;
            }
            else if (was == Drag.Open)
            {
                if (dragMoved && inFloor && odrag != null) MoveOpen(odrag, k, x, y);
                else if (odrag != null) ed.PickOpen(odrag.Floor, odrag.Q);       // chỉ bấm: mở bảng nhập số
                odrag = null;
            }
            else if (was == Drag.Cut)
            {
                // The release point comes from `ToPlan`; `MoveCut` then clamps it into the house
                // and rounds it.
                if (dragMoved && cdrag != null) { int kk; double ncx, ncy; ToPlan(e.Location, out kk, out ncx, out ncy); MoveCut(cdrag.C, ncx, ncy); }
                cdrag = null;
            }
            Invalidate();
        }

        string LockedNote(PgBox b)
        {
            // Note shown when an edit is refused on a locked box.
            return (b.IsStair ? "Thang" : PlanGen.FreeName(b.Kind)) + " đã cố định — bỏ tích \"Cố định\" (bấm chọn khối hoặc chuột phải) để sửa.";
        }

        void MoveBox(BHit h, int k, double x, double y)
        {
            // The move is relative to the press point with an 8 px snap. If this box is the open
            // room and it changed floor, `Room.Floor` follows it.
            PgBox b = h.B;
            ed.Ops.Move(h.Floor, b, k, x - dX, y - dY, 8f / sc);
            int nk = ed.Ops.FloorOf(b);
            if (Room != null && Room.Box == b.Id && nk >= 0) Room.Floor = nk;
            ed.UpdateUi();
        }

        void ResizeBox(BHit h, double x, double y)
        {
            // Unlike a move, a resize passes the absolute plan point together with the grabbed
            // edge bits.
            ed.Ops.Resize(h.Floor, h.B, dEdge, x, y, 8f / sc);
            ed.UpdateUi();
        }

        /// <summary>Xoá từ phím Delete: mặt cắt / cửa / đồ đạc / khối đang trỏ.</summary>
        internal void DeleteHover()
        {
            // Same priority as clicks: cut, opening, furniture, box. Only the first hovered item
            // is deleted.
            if (E == null) return;
            if (chover != null) { RemoveCut(chover.C); chover = null; return; }
            if (ohover != null) { RemoveOpen(ohover); ohover = null; return; }
            if (fhover != null) { RemoveFurn(fhover.F); fhover = null; return; }
            if (hover != null) { DeleteBox(hover.B); hover = null; }
        }

        /// <summary>Phím R: đổi hướng nhìn mặt cắt / chiều mở cửa / xoay đồ, thang, khối đang trỏ.</summary>
        internal void RotateHover()
        {
            // Windows are not rotated. Locked boxes only show the lock note, and stairs use their
            // own rotation.
            if (E == null) return;
            if (chover != null) { FlipCut(chover.C); return; }
            if (ohover != null) { if (!PlanGen.IsWindow(ohover.Q.Kind)) RotateOpen(ohover); return; }
            if (fhover != null) { RotateFurn(fhover); return; }
            if (hover == null) return;
            if (hover.B.Lock) { ed.Note = LockedNote(hover.B); ed.Rebuild(false); return; }
            if (hover.B.IsStair) { StairRotate(hover.B); return; }
            RotateBox(hover);
        }

        /// <summary>Xoay vòng bốn thế của cửa đi: chiều mở × bản lề.</summary>
        void RotateOpen(OHit oh)
        {
            OpenEdit(oh, u =>
            {
                // Hinge 0 counts as −1. The four states cycle as (Into, Hinge): (+,−) → (+,+) →
                // (−,+) → (−,−) → (+,−).
                int hinge = u.Hinge == 0 ? -1 : u.Hinge;
                if (u.Into > 0 && hinge < 0) u.Hinge = 1;
                else if (u.Into > 0) u.Into = -1;
                else if (hinge > 0) u.Hinge = -1;
                else u.Into = 1;
            });
        }

        void RotateFurn(FHit fh)
        { ed.Ops.RotateFurn(fh.Floor, fh.B, fh.F); ed.UpdateUi(); }

        void RotateBox(BHit h)
        { ed.Ops.Rotate(h.Floor, h.B); ed.UpdateUi(); }

        void DeleteBox(PgBox b)
        {
            // The lock flag is read before deletion. The open room is dropped only when the
            // deleted box was unlocked.
            bool locked = b.Lock;
            ed.Ops.Delete(b);
            if (!locked && Room != null && Room.Box == b.Id) Room = null;
            ed.UpdateUi();
        }

        /// <summary>Mã mô-đun cửa: OD… (cửa đi) / OW… (cửa sổ).</summary>
        static bool IsOpenCode(string c) { return c != null && c.Length == 3 && c[0] == 'O' && (c[1] == 'D' || c[1] == 'W'); }

        /// <summary>Rộng mặc định của cửa lúc vừa thả.</summary>
        static double OpenWidth(string code) { return EditOps.OpenWidth(code); }

        /// <summary>Cửa dưới chuột (cửa trời không bắt).</summary>
        OHit OpenAt(Point m)
        {
            int k;
            double x, y;
            // Openings exist only in the built plan, so there are no hits before a build.
            if (P == null || !ToPlan(m, out k, out x, out y) || k >= P.Floors.Count) return null;
            foreach (PgOpen q in P.Floors[k].Opens)
            {
                if (q.Kind == "CUATM") continue;   // cửa trời
                // The hit band is the wall half-thickness plus 60 mm, but at least 5 px. At sc =
                // 0.05 with a 200 mm wall: max(160, 100) = 160 mm.
                double half = q.Width / 2, band = Math.Max(q.WallT / 2 + 60, 5 / sc);
                RectangleF r = q.AlongX ? Rc(k, q.X - half, q.Y - band, q.X + half, q.Y + band)
                                            : Rc(k, q.X - band, q.Y - half, q.X + band, q.Y + half);
                if (r.Contains(m)) return new OHit { Floor = k, Q = q, R = r };
            }
            return null;
        }

        /// <summary>Bản ghi cửa tự vẽ ứng với một cửa trên mặt bằng.</summary>
        internal PgFreeOpen OwnOpen(int k, PgOpen q) { return ed.Ops.OwnOpen(k, q); }

        void AddOpen(int k, double x, double y, string code)
        {
            // Null means no wall within reach. Otherwise the new opening is selected by wrapping
            // its record as the `Tag` of a `PgOpen`, which is how `DrawFloor` recognises it.
            PgFreeOpen nq = ed.Ops.AddOpen(k, x, y, code, 20 / sc + 200);
            if (nq == null) { ed.Note = "Thả cửa lên một bức tường (đặt khối phòng trước, máy dựng tường theo cạnh khối)."; ed.NoteBad = true; ed.UpdateUi(); return; }
            ed.Note = PlanGen.FreeName(code) + " " + (OpenWidth(code) / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " m — nhập vị trí (cách đầu tường), rộng, cao, số cánh ở dải thông số; kéo để dời; R đổi chiều mở; chuột phải: đổi loại / chép sang tầng / xóa.";
            ed.PickFloor = k; ed.PickBox = -1; ed.PickQ = new PgOpen { Tag = nq }; ed.PickLv = false;
            ed.UpdateUi();
        }

        void MoveOpen(OHit oh, int k, double x, double y)
        {
            // A null result means no wall was found at the drop point; the note is flagged as a
            // problem.
            PgFreeOpen nq = ed.Ops.MoveOpen(oh.Floor, oh.Q, k, x, y, 20 / sc + 200);
            if (nq == null) { ed.Note = "Thả cửa lên một bức tường."; ed.NoteBad = true; }
            ed.UpdateUi();
        }

        void RemoveOpen(OHit oh)
        {
            // Only openings whose `Tag` is a free-layout record can be removed.
            PgFreeOpen nq = oh.Q.Tag as PgFreeOpen;
            if (nq == null) return;                          // cửa gốc phương án máy không xoá được
            ed.Ops.RemoveOpen(oh.Floor, oh.Q);
            if (ed.PickQ != null && ed.PickQ.Tag == nq) ed.PickQ = null;   // cửa vừa xoá: bỏ chọn
            ed.UpdateUi();
        }

        /// <summary>Sửa thông số một cửa.</summary>
        void OpenEdit(OHit oh, Action<PgFreeOpen> change) { ed.OpenSet(oh.Floor, oh.Q, change); }

        /// <summary>Menu chi tiết một cửa: đổi loại / mẫu / số cánh / bề rộng / hướng mở / bản lề / chép / xoá.</summary>
        void OpenMenu(OHit oh)
        {
            // Menu items for one opening. `ContextAt` has already cleared the menu; each item's
            // lambda captures `oh` and edits through `OpenEdit`.
            PgOpen q = oh.Q;
            bool win = PlanGen.IsWindow(q.Kind);
            int lv = PlanGen.OpenLeaves(q);
            // An unrecognised model is treated as "" (by kind), so the checks below compare
            // against "".
            string model = PlanGen.OpenModel(q.Kind, q.Model) != null ? q.Model : "";
            menu.Items.Add(new ToolStripMenuItem(PlanGen.FreeOpenTitle(q) + "  " + (q.Width / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " m") { Enabled = false });

            // ĐỔI LOẠI trong cùng nhóm (cửa đi / cửa sổ)
            ToolStripMenuItem kind = new ToolStripMenuItem("Đổi loại");
            foreach (string[] md in PlanGen.FreeOpenModules)
            {
                string kind2 = md[2], code = md[0];
                string mm = PlanGen.OpenModuleModel(code);
                int ml = PlanGen.OpenModuleLeaves(code);
                if (PlanGen.IsWindow(kind2) != win) continue;                        // giữ nhóm (đi/sổ)
                // Skips the entry matching the opening's current kind, model and leaf count, so
                // only real changes are offered.
                if (kind2 == q.Kind && mm == model && (ml == lv || ml == 0 && q.Leaves == 0)) continue;
                kind.DropDownItems.Add(md[1], null, (s, e) =>
                    OpenEdit(oh, u => { u.Kind = kind2; u.Leaves = ml; u.Model = mm == "" ? null : mm; u.Width = OpenWidth(code); u.Height = 0; u.Sill = -1; }));
            }
            if (kind.DropDownItems.Count > 0) menu.Items.Add(kind);

            // MẪU: «Theo loại» + các mẫu của loại cửa
            ToolStripMenuItem models = new ToolStripMenuItem("Mẫu");
            // A null entry heads the list for "by kind"; the check mark compares model codes, with
            // "" for that entry.
            foreach (PgOpenModel md in new[] { (PgOpenModel)null }.Concat(PlanGen.OpenModelsFor(q.Kind)))
            {
                PgOpenModel om = md;
                models.DropDownItems.Add(new ToolStripMenuItem(om == null ? "Theo loại" : om.Title, null, (s, e) => OpenEdit(oh, u => ed.SetModel(u, om)))
                    { Checked = (om == null ? "" : om.Code) == model });
            }
            menu.Items.Add(models);
            int[] plv = PlanGen.OpenLeafChoices(q.Kind, model);
            if (plv.Length > 1)                                                      // có nhiều số cánh thì cho chọn
            {
                ToolStripMenuItem leaves = new ToolStripMenuItem("Số cánh");
                // The suffix is added only for 3 leaves with no model on kinds "CUA"/"CUA2".
                foreach (int nlv in plv)
                    leaves.DropDownItems.Add(new ToolStripMenuItem(nlv + " cánh" + (model == "" && nlv == 3 && (q.Kind == "CUA" || q.Kind == "CUA2") ? " (nhôm kính)" : ""), null, (s, e) => OpenEdit(oh, u =>
                    {
                        u.Leaves = nlv;
                        double lo, hi, def;                                          // đổi số cánh thì bắt lại về rộng hợp lý
                        PlanGen.OpenWidthRange(u.Kind, nlv, u.Model, out lo, out hi, out def);
                        // A width outside the new leaf count's range is replaced by the range
                        // default; widths inside it are kept.
                        if (u.Width < lo || u.Width > hi) u.Width = def;
                    })) { Checked = nlv == lv });
                menu.Items.Add(leaves);
            }
            // BỀ RỘNG — chỉ hiện số nằm trong dải cho phép của loại cửa
            ToolStripMenuItem wd = new ToolStripMenuItem("Bề rộng");
            double[] sizes = win ? new double[] { 600, 800, 1000, 1200, 1400, 1600, 1800, 2000, 2400, 3000 }
                : q.Kind == "CUON" ? new double[] { 2400, 2700, 3000, 3300, 3600 }
                : new double[] { 700, 800, 900, 1000, 1200, 1400, 1600, 1800, 2100, 2400, 2800, 3000, 3600 };
            foreach (double sz in sizes)
            {
                // Each candidate width is checked against the range for the leaf count it would
                // get. For example, a 600 mm door candidate is dropped if that range starts at
                // 700.
                int lvSz = PlanGen.OpenLeaves(q.Kind, sz, q.Leaves, model);
                double lo2, hi2, def2; PlanGen.OpenWidthRange(q.Kind, lvSz, model, out lo2, out hi2, out def2);
                if (sz < lo2 || sz > hi2) continue;                                  // ngoài dải thì bỏ
                double v = sz;                                                       // chụp cục bộ cho lambda
                wd.DropDownItems.Add(new ToolStripMenuItem((v / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " m", null, (s, e) =>
                    OpenEdit(oh, u => u.Width = v)) { Checked = Math.Abs(q.Width - sz) < 1 });
            }
            wd.DropDownItems.Add(new ToolStripMenuItem("(số khác / vị trí: bấm cửa, nhập ở dải thông số)") { Enabled = false });
            menu.Items.Add(wd);
            if (!win)
                menu.Items.Add("Đổi hướng mở (sang phòng bên kia)", null, (s, e) => OpenEdit(oh, u => u.Into = -u.Into));
            if (!win)
                menu.Items.Add("Đổi bản lề (trái / phải)", null, (s, e) => OpenEdit(oh, u => u.Hinge = -u.Hinge));
            ToolStripMenuItem cp = new ToolStripMenuItem("Chép sang");
            // Copying clones the own record and appends it to the target floor's openings; `t`
            // captures the loop index for the lambda.
            for (int j = 0; j < E.Floors.Count; j++) if (j != oh.Floor) { int t = j; cp.DropDownItems.Add(FloorName(j), null, (s, e) => { ed.Push(); PgFreeOpen cq = OwnOpen(oh.Floor, oh.Q).Clone(); E.Floors[t].Opens.Add(cq); ed.Rebuild(true); }); }
            if (cp.DropDownItems.Count > 0) menu.Items.Add(cp);
            menu.Items.Add("Xóa  [Delete]", null, (s, e) => RemoveOpen(oh));
        }

        /// <summary>Sửa thông số một thang rồi dựng lại.</summary>
        void StairEdit(PgBox b, Action<PgBox> change, bool refit, bool fit = false)
        { ed.Ops.StairEdit(b, change, refit, fit); ed.UpdateUi(); }

        void StairRotate(PgBox b)
        { ed.Ops.Rotate(ed.Ops.FloorOf(b), b); ed.UpdateUi(); }

        /// <summary>Đảo chiều lên xuống — ĐỔI BẬC ĐẦU VỚI BẬC CUỐI.</summary>
        internal void StairReverse(PgBox b)
        { ed.Ops.StairReverse(b); ed.UpdateUi(); }

        /// <summary>Menu chuột phải: theo vật dưới chuột (mặt cắt / cửa / đồ / khối), rồi các lệnh của tầng.</summary>
        void ContextAt(Point m)
        {
            // Hit priority matches the click order. When the point is on no floor, the menu is not
            // shown at all.
            if (E == null) return;
            menu.Items.Clear();
            CHit ch = CutAt(m);
            if (ch != null) { CutMenu(ch); menu.Show(this, m); return; }
            OHit oh = OpenAt(m);
            if (oh != null) { OpenMenu(oh); menu.Show(this, m); return; }
            FHit fh = FurnAt(m);
            if (fh != null) { FurnMenu(fh); menu.Show(this, m); return; }
            BHit h = BoxAt(m);
            int k; double x, y;
            if (!ToPlan(m, out k, out x, out y)) return;

            if (h != null)
            {
                PgBox b = h.B;
                menu.Items.Add(new ToolStripMenuItem((b.IsStair ? "Thang" : PlanGen.FreeName(b.Kind)) + "  "
                    + ((b.X1 - b.X0) / 1000).ToString("0.00", CultureInfo.InvariantCulture) + " × "
                    + ((b.Y1 - b.Y0) / 1000).ToString("0.00", CultureInfo.InvariantCulture) + " m (tim tường)"
                    + (b.Link != 0 ? " — mọi tầng" : "")) { Enabled = false });
                // Index of the lock item. The locked-box pass below starts after it, so the lock
                // toggle itself always stays enabled.
                int first = menu.Items.Count;
                menu.Items.Add(new ToolStripMenuItem("Cố định (chốt kích thước, vị trí)", null, (s, e) => ed.SetLock(b, !b.Lock)) { Checked = b.Lock });
                if (!b.IsStair) menu.Items.Add("Xoay 90° (phím R)", null, (s, e) => RotateBox(h));
                if (b.IsStair)
                {
                    ToolStripMenuItem sk = new ToolStripMenuItem("Kiểu thang");
                    for (int i = 0; i < StairP.Kinds.Length; i++)
                    {
                        int ii = i;
                        // Stair kind 3 uses a 100 mm gap; every other kind uses 150 mm.
                        sk.DropDownItems.Add(new ToolStripMenuItem(StairP.Kinds[i], null, (s, e) => StairEdit(b, q => { q.SKind = ii; q.SGap = ii == 3 ? 100 : 150; }, true)) { Checked = b.SKind == i });
                    }
                    menu.Items.Add(sk);
                    ToolStripMenuItem tr = new ToolStripMenuItem("Chỗ quay");
                    for (int i = 0; i < StairP.Turns.Length; i++)
                    {
                        int ii = i;
                        tr.DropDownItems.Add(new ToolStripMenuItem(StairP.Turns[i], null, (s, e) => StairEdit(b, q => q.STurn = ii, true)) { Checked = b.STurn == i });
                    }
                    menu.Items.Add(tr);
                    menu.Items.Add("Xoay 90° (phím R)", null, (s, e) => StairRotate(b));
                    menu.Items.Add("Đảo hướng lên / xuống (bậc đầu sang đầu kia)", null, (s, e) => StairReverse(b));
                    ToolStripMenuItem sv = new ToolStripMenuItem("Ký hiệu lên / xuống ở " + FloorName(h.Floor));
                    for (int i = 0; i < PlanGen.FreeStairViews.Length; i++)
                    {
                        int ii = i;
                        sv.DropDownItems.Add(new ToolStripMenuItem(PlanGen.FreeStairViews[i], null, (s, e) =>
                        {
                            ed.Push();
                            b.SView = ii;
                            ed.Note = "Thang " + FloorName(h.Floor) + ": " + PlanGen.FreeStairViews[ii] + ".";
                            ed.Rebuild(true);
                        }) { Checked = b.SView == i });
                    }
                    menu.Items.Add(sv);
                    menu.Items.Add(b.SMir ? "Đảo chiều quay (đang quay phải)" : "Đảo chiều quay (đang quay trái)", null, (s, e) => StairEdit(b, q => q.SMir = !q.SMir, true));
                    ToolStripMenuItem sw = new ToolStripMenuItem("Rộng vế");
                    for (double v = 700; v <= 1400; v += 100)
                    {
                        double vv = v;
                        sw.DropDownItems.Add(new ToolStripMenuItem((vv / 1000).ToString("0.0", CultureInfo.InvariantCulture) + " m", null, (s, e) =>
                            StairEdit(b, q => { q.SW = vv; q.SLand = Math.Max(q.SLand, vv); }, true)) { Checked = Math.Abs(b.SW - v) < 1 });
                    }
                    menu.Items.Add(sw);
                    ToolStripMenuItem sn = new ToolStripMenuItem("Số bậc");
                    double[] hs = PlanGen.FreeStairHs(E);
                    sn.DropDownItems.Add(new ToolStripMenuItem("Tự động theo cao tầng — " + PlanGen.FreeStepText(b, hs, 0), null, (s, e) => StairEdit(b, q => q.SN = 0, true)) { Checked = b.SN == 0 });
                    // Step-count choices centre on the automatic count for the tallest floor,
                    // every second value, never below 9. For example, n0 = 20 gives 12…28 and n0 =
                    // 15 gives 9…23.
                    int n0 = PlanGen.FreeStairN(new PgBox(), PlanGen.FreeMaxH(E));
                    for (int n = Math.Max(9, n0 - 8); n <= n0 + 8; n += 2)
                    {
                        int n2 = n;
                        sn.DropDownItems.Add(new ToolStripMenuItem(PlanGen.FreeStepText(b, hs, n2), null, (s, e) => StairEdit(b, q => q.SN = n2, true))
                            { Checked = b.SN > 0 && PlanGen.FreeStairN(b, 0) == n2 });
                    }
                    sn.DropDownItems.Add(new ToolStripMenuItem("(số khác: bấm chọn thang, nhập ở dải thông số; 0 = tự động)") { Enabled = false });
                    menu.Items.Add(sn);
                    ToolStripMenuItem sb = new ToolStripMenuItem("Rộng bậc (mặt bậc)");
                    // Tread depths from 200 to 320 mm in 10 mm steps, 13 entries.
                    for (double v = 200; v <= 320; v += 10)
                    {
                        double vv = v;
                        sb.DropDownItems.Add(new ToolStripMenuItem(vv.ToString("0", CultureInfo.InvariantCulture) + " mm", null, (s, e) => StairEdit(b, q => q.SB = vv, true))
                            { Checked = Math.Abs(b.SB - v) < 1 });
                    }
                    menu.Items.Add(sb);
                    // Stair kind 5 also offers square shaft sizes, setting both `SLiftW` and
                    // `SLiftD`.
                    if (b.SKind == 5)
                    {
                        ToolStripMenuItem sl = new ToolStripMenuItem("Hố thang máy (ngoài tường)");
                        foreach (double v in new double[] { 1500, 1600, 1700, 1800, 2000 })
                        {
                            double vv = v;
                            sl.DropDownItems.Add(new ToolStripMenuItem((vv / 1000).ToString("0.0", CultureInfo.InvariantCulture) + " × " + (vv / 1000).ToString("0.0", CultureInfo.InvariantCulture) + " m", null, (s, e) =>
                                StairEdit(b, q => { q.SLiftW = vv; q.SLiftD = vv; }, true)) { Checked = Math.Abs(b.SLiftW - v) < 1 && Math.Abs(b.SLiftD - v) < 1 });
                        }
                        sl.DropDownItems.Add(new ToolStripMenuItem("(kích thước khác: bấm chọn thang, nhập ở dải thông số)") { Enabled = false });
                        menu.Items.Add(sl);
                    }
                    // An empty change with `refit` true only refits the frame to the stair.
                    menu.Items.Add("Khung vừa thang", null, (s, e) => StairEdit(b, q => { }, true));
                }
                else if (b.Kind != "TM")
                {
                    ToolStripMenuItem kd = new ToolStripMenuItem("Đổi loại");
                    foreach (string[] md in PlanGen.FreeModules)
                    {
                        string code = md[0];
                        // The current kind, "TM", "GT" and 'T' + digit codes are excluded, so a
                        // room cannot become a stair.
                        if (code == b.Kind || code == "TM" || code == "GT") continue;
                        if (code.Length == 2 && code[0] == 'T' && char.IsDigit(code[1])) continue;     // thang không đổi sang được
                        // Changing the kind clears the name and all furniture, because the
                        // furniture types depend on the room kind.
                        kd.DropDownItems.Add(md[1], null, (s, e) => { ed.Push(); b.Kind = code; b.Name = null; b.Furn.Clear(); ed.Rebuild(true); });
                    }
                    menu.Items.Add(kd);
                    if (PlanFurn.TypesFor(b.Kind).Length > 0)
                        menu.Items.Add("Đặt đồ nội thất…", null, (s, e) => SelectRoom(new Sel { Floor = h.Floor, Box = b.Id, Cell = b.Kind }));
                    if (b.Furn.Count > 0)
                        menu.Items.Add("Xóa hết đồ (" + b.Furn.Count + " món)", null, (s, e) => { ed.Push(); b.Furn.Clear(); ed.Rebuild(true); });
                    string tn = PlanGen.FreeName(b.Kind);
                    // Lowercases only the first letter, using the Vietnamese culture, so the name
                    // reads inside a sentence.
                    tn = tn.Substring(0, 1).ToLower(CultureInfo.GetCultureInfo("vi-VN")) + tn.Substring(1);
                    // Kinds in `FreeMergeKinds` merge automatically, so only an information line
                    // is shown. Other kinds toggle a manual merge through `Ext`.
                    if (PlanGen.FreeMergeKinds.Contains(b.Kind))
                    {
                        if (PlanGen.FreeHasTwin(E, h.Floor, b))
                            menu.Items.Add(new ToolStripMenuItem("Đã gộp với " + tn + " bên cạnh (tự động: một không gian, ô phụ ghi \"(gộp)\")") { Enabled = false });
                    }
                    else if (b.Ext)
                        menu.Items.Add("Tách khỏi " + tn + " bên cạnh (xây tường ngăn)", null, (s, e) =>
                        {
                            ed.Push();
                            b.Ext = false;
                            ed.Note = "Đã tách: hai " + tn + " riêng, có tường ngăn.";
                            ed.Rebuild(true);
                        });
                    else if (PlanGen.FreeHasTwin(E, h.Floor, b))
                        menu.Items.Add("Gộp với " + tn + " bên cạnh (một phòng, bỏ tường ngăn)", null, (s, e) =>
                        {
                            ed.Push();
                            b.Ext = true;
                            ed.Note = "Đã gộp: một " + tn + " (khối này là phần nối, không tường ngăn, tên + diện tích tính chung). Chuột phải → Tách để trả lại.";
                            ed.Rebuild(true);
                        });
                }
                if (b.Link == 0)
                {
                    ToolStripMenuItem cp = new ToolStripMenuItem("Chép khối sang");
                    for (int j = 0; j < E.Floors.Count; j++)
                    {
                        if (j == h.Floor) continue;
                        int jj = j;
                        cp.DropDownItems.Add(FloorName(j), null, (s, e) =>
                        {
                            ed.Push();
                            // The copy gets a fresh id from `E.Next`, starts unlocked, and is
                            // resolved and settled on the target floor. If settling fails, the
                            // whole copy is reverted with a note.
                            PgBox nb = b.Clone();
                            nb.Id = E.Next++;
                            nb.Lock = false;
                            E.Floors[jj].Boxes.Add(nb);
                            PlanGen.FreeResolve(E, jj, nb, 0);
                            if (!PlanGen.FreeSettle(E, jj, nb, true))
                            {
                                ed.Revert("Không chép được " + PlanGen.FreeName(b.Kind) + " sang " + FloorName(jj) + ": chỗ đó đã kín (khối sẽ nằm chồng lên phòng khác).");
                                return;
                            }
                            ed.Rebuild(true);
                        });
                    }
                    if (cp.DropDownItems.Count > 0) menu.Items.Add(cp);
                }
                else
                    menu.Items.Add("Chỉ giữ ở tầng này (bỏ ở tầng khác)", null, (s, e) =>
                    {
                        ed.Push();
                        // Removes the other floors' copies sharing this `Link`, then unlinks this
                        // box so it becomes an ordinary single-floor box.
                        foreach (PgFreeFloor ff in E.Floors) ff.Boxes.RemoveAll(q => q.Link == b.Link && q != b);
                        b.Link = 0;
                        ed.Rebuild(true);
                    });
                menu.Items.Add("Xóa" + (b.Link != 0 ? " (mọi tầng)" : "") + "  [Delete]", null, (s, e) => DeleteBox(b));
                // khối cố định: chỉ để lại các lệnh không đổi hình khối
                if (b.Lock)
                    for (int i = first + 1; i < menu.Items.Count; i++)
                    {
                        string t = menu.Items[i].Text ?? "";
                        if (!t.StartsWith("Xóa hết đồ") && !t.StartsWith("Đổi loại") && !t.StartsWith("Đặt đồ") && !t.StartsWith("Chép khối") && !t.StartsWith("Ký hiệu"))
                            menu.Items[i].Enabled = false;
                    }
            }

            // lệnh của tầng
            int kk = k;
            // Builds two copy submenus: the first without furniture, the second with it.
            foreach (bool wf in new[] { false, true })
            {
                ToolStripMenuItem cf = new ToolStripMenuItem(wf ? "Chép bố trí + nội thất tầng này sang" : "Chép bố trí tầng này sang (phòng + cửa, không nội thất)");
                for (int j = 0; j < E.Floors.Count; j++)
                {
                    if (j == kk) continue;
                    int jj = j;
                    cf.DropDownItems.Add(FloorName(j), null, (s, e) => ed.CopyFloor(kk, new[] { jj }, wf));
                }
                int[] up = ed.FloorsAbove(kk);
                // "All floors above" is offered only when there are at least two floors above.
                if (up.Length >= 2) cf.DropDownItems.Add("Mọi tầng phía trên (trừ tum)", null, (s, e) => ed.CopyFloor(kk, up, wf));
                if (cf.DropDownItems.Count > 0) menu.Items.Add(cf);
            }

            ToolStripMenuItem lh = new ToolStripMenuItem("Cao tầng " + FloorName(kk) + " (" + (PlanGen.FreeFloorH(E, kk) / 1000).ToString("0.00", CultureInfo.InvariantCulture) + " m)");
            // The default height is `H1` for the ground floor and `Hn` otherwise. `H <= 0` means
            // the floor follows that default.
            double hdef = kk == 0 ? O.H1 : O.Hn;
            lh.DropDownItems.Add(new ToolStripMenuItem("Theo bảng (" + (hdef / 1000).ToString("0.00", CultureInfo.InvariantCulture) + " m)", null, (s, e) => ed.SetLevel(kk, 0))
                { Checked = E.Floors[kk].H <= 0 });
            // Preset heights 2.70–4.50 m in 0.30 m steps, 7 entries.
            for (double v = 2700; v <= 4500; v += 300)
            {
                double vv = v;
                lh.DropDownItems.Add(new ToolStripMenuItem((vv / 1000).ToString("0.00", CultureInfo.InvariantCulture) + " m", null, (s, e) => ed.SetLevel(kk, vv))
                    { Checked = E.Floors[kk].H > 0 && Math.Abs(E.Floors[kk].H - v) < 1 });
            }
            lh.DropDownItems.Add(new ToolStripMenuItem("(số khác: bấm chỗ trống trong tầng, nhập ở dải thông số)") { Enabled = false });
            menu.Items.Add(lh);

            ToolStripMenuItem gm = new ToolStripMenuItem("Lưới cột" + (E.Grid.On ? " (" + E.Grid.Xs.Count + " × " + E.Grid.Ys.Count + " trục)" : ""));
            // The same `SetGrid` call either toggles the grid, or with the last argument true
            // rebuilds it automatically.
            gm.DropDownItems.Add(E.Grid.On ? "Tắt lưới cột" : "Bật lưới cột (tự động theo bố trí)", null, (s, e) => ed.SetGrid(!E.Grid.On, null, null, null, false));
            gm.DropDownItems.Add("Tự động theo bố trí (mép lô + cạnh khối dài, nhịp ≤ 6 m)", null, (s, e) => ed.SetGrid(true, null, null, null, true));
            gm.DropDownItems.Add(new ToolStripMenuItem("(nhập bước trục / cỡ cột: bấm chỗ trống trong tầng)") { Enabled = false });
            menu.Items.Add(gm);

            ToolStripMenuItem wt = new ToolStripMenuItem("Chiều dày tường (cả nhà): bao " + O.To.ToString("0", CultureInfo.InvariantCulture) + " / ngăn " + O.Ti.ToString("0", CultureInfo.InvariantCulture));
            ToolStripMenuItem wo = new ToolStripMenuItem("Tường bao (mép lô)");
            ToolStripMenuItem wi = new ToolStripMenuItem("Tường ngăn (trong nhà)");
            foreach (double v in new double[] { 110, 150, 200, 220, 250, 330 })
            {
                double vv = v;
                // Outer and inner walls are set through separate calls, each passing 0 for the
                // other thickness.
                wo.DropDownItems.Add(new ToolStripMenuItem(vv.ToString("0", CultureInfo.InvariantCulture) + " mm", null, (s, e) => ed.SetWalls(vv, 0)) { Checked = Math.Abs(O.To - v) < 1 });
            }
            foreach (double v in new double[] { 100, 110, 150, 200, 220 })
            {
                double vv = v;
                wi.DropDownItems.Add(new ToolStripMenuItem(vv.ToString("0", CultureInfo.InvariantCulture) + " mm", null, (s, e) => ed.SetWalls(0, vv)) { Checked = Math.Abs(O.Ti - v) < 1 });
            }
            wt.DropDownItems.Add(wo);
            wt.DropDownItems.Add(wi);
            wt.DropDownItems.Add(new ToolStripMenuItem("(số khác: bấm chỗ trống trong tầng, nhập ở dải thông số)") { Enabled = false });
            menu.Items.Add(wt);

            if (E.Floors[kk].Boxes.Count > 0)
                menu.Items.Add("Xóa hết " + FloorName(kk) + " (trừ thang / thang máy / khối cố định)", null, (s, e) =>
                {
                    ed.Push();
                    // Removes only unlinked, unlocked boxes and closes the open room.
                    E.Floors[kk].Boxes.RemoveAll(q => q.Link == 0 && !q.Lock);
                    Room = null;
                    ed.Rebuild(true);
                });
            if (menu.Items.Count > 0) menu.Show(this, m);
        }

        string FloorName(int j)
        {
            // Lowercase floor name from the built plan title, or "tầng n" when the plan lacks that
            // floor.
            if (P == null || j >= P.Floors.Count) return "tầng " + (j + 1);
            return P.Floors[j].Title.Replace("MẶT BẰNG ", "").ToLower();
        }

        /// <summary>Mở / đóng phòng để đặt đồ nội thất: hàng nút trên cùng đổi sang đồ của loại phòng đó.</summary>
        internal void SelectRoom(Sel s)
        {
            // An editor-supplied item source wins over `PlanFurn.Items`, and a null result becomes
            // an empty list. `Rebuild(false)` refreshes without an undo entry so the tile row
            // changes.
            Room = s;
            List<PgFurnItem> items;
            if (s != null)
            {
                items = ed.FurnItems != null ? ed.FurnItems(s.Cell) : PlanFurn.Items(s.Cell, null);
                if (items == null) items = new List<PgFurnItem>();
            }
            else items = new List<PgFurnItem>();
            fitems = items;
            ed.Rebuild(false);
        }

        internal string RoomHelp()
        {
            // Returns an empty string when no room is open or the open room's box no longer
            // exists.
            if (Room == null || E == null || Room.Floor >= E.Floors.Count) return "";
            PgBox b = E.Floors[Room.Floor].Boxes.FirstOrDefault(q => q.Id == Room.Box);
            if (b == null) return "";
            PgCell c = CellOf(Room.Floor, b);
            return "Đồ nội thất — " + (c != null && !string.IsNullOrEmpty(c.Name) ? c.Name : PlanGen.FreeName(b.Kind)) + " (" + FloorName(Room.Floor) + ", " + b.Furn.Count
                + " món): kéo đồ ở hàng trên thả vào phòng (tựa tường gần nhất) · kéo đồ để dời · Ctrl + kéo: sao chép · kéo cạnh: đổi kích thước (tủ, bàn, tủ bếp chữ L…) · chuột phải: xoay / sao chép / đổi mẫu / kích thước / xóa · ◀ Mô-đun để quay lại. Phòng chưa đặt đồ: khi vẽ máy tự bố trí.";
        }

        /// <summary>Đa giác tủ bếp chữ L (quay theo rot, tâm cx, cy).</summary>
        PointF[] LPoly(int k, PgFurn f, double cx, double cy, int rot)
        {
            // The arm width is min(600, half the smaller side); W = 2400, D = 1800 gives 600. The
            // six corners trace the long run along the back edge and the return down one end, and
            // `LeftReturn` mirrors it.
            double W = f.W, D = f.D;
            double a = Math.Min(600, Math.Min(W, D) / 2);
            double[][] p = !PlanFurn.LeftReturn(f)
                ? new[] { new double[] { 0, 0 }, new double[] { W, 0 }, new double[] { W, -D }, new double[] { W - a, -D }, new double[] { W - a, -a }, new double[] { 0, -a } }
                : new[] { new double[] { W, 0 }, new double[] { 0, 0 }, new double[] { 0, -D }, new double[] { a, -D }, new double[] { a, -a }, new double[] { W, -a } };
            double t = rot * Math.PI / 180, co = Math.Cos(t), si = Math.Sin(t);
            return p.Select(q =>
            {
                // Moves the shape's centre to the origin, rotates it counter-clockwise by `rot`
                // degrees in plan space, then places it at (cx, cy).
                double i = q[0] - W / 2, j = q[1] + D / 2;
                return Pt(k, cx + i * co - j * si, cy + i * si + j * co);
            }).ToArray();
        }

        void DrawSym(Graphics g, Func<double, double, PointF> pt, List<PlanSymPath> sym)
        {
            // Instance shortcut that uses the theme's line and background colours.
            DrawSym(g, pt, sym, EdTheme.Fg, EdTheme.Bg, EdTheme.Dark);
        }

        /// <summary>Vẽ ký hiệu nét / mảng của một món đồ.</summary>
        internal static void DrawSym(Graphics g, Func<double, double, PointF> pt, List<PlanSymPath> sym, Color ln, Color bg, bool dark)
        {
            // Pens and brushes are created once and shared by all paths in the list.
            using (Pen po = new Pen(ln, 1.1f))
            using (Pen ps = new Pen(Color.FromArgb(225, ln), 0.9f))
            using (Pen pd = new Pen(Color.FromArgb(205, ln), 0.7f))
            using (Pen pn0 = new Pen(Color.FromArgb(180, ln), 0.6f))
            using (SolidBrush bm = new SolidBrush(bg))
            using (SolidBrush bk = new SolidBrush(ln))
            using (SolidBrush bgl = new SolidBrush(Color.FromArgb(70, 120, 175, 210)))
                foreach (PlanSymPath p in sym)
                {
                    int n = p.XY.Length / 2;
                    // Paths with fewer than 2 points are skipped, and fills with fewer than 3.
                    if (n < 2) continue;
                    PointF[] pts = new PointF[n];
                    for (int i = 0; i < n; i++) pts[i] = pt(p.XY[2 * i], p.XY[2 * i + 1]);
                    if (p.IsFill)
                    {
                        if (n < 3) continue;
                        // Fill styles: "m" is the background colour, "k" the line colour, "g" a
                        // translucent blue, anything else a "#rrggbb" colour at alpha 70 on dark
                        // themes and 150 on light ones.
                        if (p.Style == "m") g.FillPolygon(bm, pts);
                        else if (p.Style == "k") g.FillPolygon(bk, pts);
                        else if (p.Style == "g") g.FillPolygon(bgl, pts);
                        else using (SolidBrush fb = new SolidBrush(Color.FromArgb(dark ? 70 : 150, SymColor(p.Style)))) g.FillPolygon(fb, pts);
                        continue;
                    }
                    // The stroke pen is chosen by the first style letter: 'o' thickest, 's', 'd',
                    // and anything else the thinnest.
                    Pen pn = p.Style[0] == 'o' ? po : p.Style[0] == 's' ? ps : p.Style[0] == 'd' ? pd : pn0;
                    // `DashPattern` is measured in pen widths, so dividing by the width gives
                    // about 4 px dashes and 3 px gaps. Because pens are shared, solid paths must
                    // reset the dash style.
                    if (p.Dashed) pn.DashPattern = new[] { 4f / pn.Width, 3f / pn.Width };
                    else pn.DashStyle = DashStyle.Solid;
                    if (p.Closed && n > 2) g.DrawPolygon(pn, pts);
                    else g.DrawLines(pn, pts);
                }
        }

        /// <summary>Màu "#rrggbb"; sai dạng thì xám.</summary>
        static Color SymColor(string s)
        {
            int v;
            // Exactly seven characters with a hex body are required; "#102030" gives (16, 32, 48),
            // and any other shape falls back to gray.
            if (s.Length != 7 || !int.TryParse(s.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v)) return Color.Gray;
            return Color.FromArgb(v >> 16 & 255, v >> 8 & 255, v & 255);
        }

        /// <summary>Món đồ dưới chuột; trong vùng chồng lấn của hai khối thì không bắt.</summary>
        FHit FurnAt(Point m)
        {
            if (E == null || O == null) return null;
            int pk; double px, py;
            // Inside a clash area on the mouse's floor, no furniture is picked up, so the overlap
            // can be handled as boxes instead.
            if (ToPlan(m, out pk, out px, out py) && PlanGen.FreeOverlaps(E, pk).Any(p =>
                    px >= Math.Max(p[0].X0, p[1].X0) && px <= Math.Min(p[0].X1, p[1].X1) && py >= Math.Max(p[0].Y0, p[1].Y0) && py <= Math.Min(p[0].Y1, p[1].Y1)))
                return null;
            for (int k = 0; k < E.Floors.Count; k++)
            {
                foreach (PgBox b in E.Floors[k].Boxes)
                {
                    if (b.Furn.Count == 0) continue;
                    double x0, y0, x1, y1;
                    RoomRect(k, b, out x0, out y0, out x1, out y1);
                    // Scans backwards, from the last-drawn item, so the topmost of two overlapping
                    // items wins.
                    for (int j = b.Furn.Count - 1; j >= 0; j--)
                    {
                        double fx, fy, fw, fd;
                        int rot;
                        PlanFurn.Place(b.Furn[j], x0, y0, x1, y1, out fx, out fy, out rot, out fw, out fd);
                        RectangleF r = Rc(k, fx - fw / 2, fy - fd / 2, fx + fw / 2, fy + fd / 2);
                        if (r.Contains(m)) return new FHit { Floor = k, B = b, F = b.Furn[j], R = r };
                    }
                }
            }
            return null;
        }

        /// <summary>Phòng nhận được loại đồ: khối dưới chuột, không nhận thì khối nhỏ nhất cùng chỗ nhận được.</summary>
        BHit RoomFor(Point m, string type)
        {
            BHit h = BoxAt(m);
            // Stairs never take furniture, so there is no room there.
            if (h == null || h.B.IsStair) return null;
            if (PlanFurn.TypesFor(h.B.Kind).Contains(type)) return h;
            int k; double x, y;
            ToPlan(m, out k, out x, out y);
            PgBox alt = E.Floors[h.Floor].Boxes
                .Where(q => x >= q.X0 && x <= q.X1 && y >= q.Y0 && y <= q.Y1 && PlanFurn.TypesFor(q.Kind).Contains(type))
                .OrderBy(q => Area(q))
                .FirstOrDefault();
            // Falls back to the smallest box under the point whose kind accepts the type. If none
            // does, the original box is returned and the caller reports the refusal.
            return alt != null ? new BHit { Floor = h.Floor, B = alt } : h;
        }

        /// <summary>Bóng món đồ đang kéo, đã bám vào phòng dưới chuột.</summary>
        PgFurn GhostAt(Point m, out int k, out PgBox b)
        {
            k = -1; b = null;
            // The type comes from the new tile item or from the item being moved; one of the two
            // is set during a furniture drag.
            string type = dragItem != null ? dragItem.Type : fdrag.F.Type;
            BHit h = RoomFor(m, type);
            if (h == null || !PlanFurn.TypesFor(h.B.Kind).Contains(type)) return null;
            k = h.Floor; b = h.B;
            // A moved item is cloned so the ghost snapping does not change the real furniture.
            PgFurn f = dragItem != null ? NewFurn(dragItem, b.Kind) : fdrag.F.Clone();
            int pk; double x, y;
            ToPlan(m, out pk, out x, out y);
            double x0, y0, x1, y1;
            RoomRect(k, b, out x0, out y0, out x1, out y1);
            // Snap distance is the item depth clamped to 600–1200 mm; D = 450 gives 600 and D =
            // 2000 gives 1200.
            PlanFurn.SnapAt(f, x0, y0, x1, y1, x, y, Math.Max(600, Math.Min(f.D, 1200)));
            return f;
        }

        static PgFurn NewFurn(PgFurnItem it, string cell)
        {
            // Copies the catalogue fields and records the room kind as `Cell`.
            return new PgFurn { Type = it.Type, Name = it.Name, Label = it.Label, Cell = cell, File = it.File, Block = it.Block, State = it.State, Props = it.Props, W = it.W, D = it.D, Tpl = it.Tpl };
        }

        /// <summary>Thả món đồ (mới từ hàng nút, hoặc đang dời; Ctrl = sao chép) vào phòng dưới chuột.</summary>
        void DropFurn(Point m, PgFurnItem it, FHit fh)
        {
            string type = it != null ? it.Type : fh.F.Type;
            BHit h = RoomFor(m, type);
            // Drops outside any room, or into a room kind that refuses the type, only show a
            // flagged message.
            if (h == null) { ed.Say("Thả đồ vào trong một phòng.", true); Invalidate(); return; }
            if (!PlanFurn.TypesFor(h.B.Kind).Contains(type))
            {
                ed.Say(PlanFurn.TypeLabel(type) + " không đặt trong " + PlanGen.FreeName(h.B.Kind).ToLower() + ".", true);
                Invalidate(); return;
            }
            int k; double x, y;
            ToPlan(m, out k, out x, out y);
            // Ctrl held while dropping a moved item makes a copy and leaves the original in place.
            bool copy = fh != null && (ModifierKeys & Keys.Control) != 0;
            PgFurn nf = fh == null ? ed.Ops.AddFurn(h.Floor, h.B, it, x, y) : ed.Ops.MoveFurn(h.Floor, fh.F, x, y, copy);
            int fk = -1;
            PgBox nb = nf != null ? ed.Ops.FurnBox(nf, out fk) : null;
            // If the item landed in a room other than the open one, that room becomes the open
            // room and the tile row switches to its items.
            if (nb != null && (Room == null || Room.Box != nb.Id))
            {
                Room = new Sel { Floor = fk, Box = nb.Id, Cell = nb.Kind };
                fitems = ed.Ops.FurnItemsOf(nb.Kind);
            }
            ed.UpdateUi();
        }

        void RemoveFurn(PgFurn f) { ed.Ops.RemoveFurn(f); ed.UpdateUi(); }

        /// <summary>Mọi món đồ nội thất, gom theo khối.</summary>
        IEnumerable<List<PgFurn>> AllFurn()
        {
            // Materialised as a list, one list per box across every floor, and passed to
            // `PlanFurn.Reseat`.
            return E.Floors.SelectMany(ff => ff.Boxes).Select(q => q.Furn).ToList();
        }

        /// <summary>Đặt lại ghế theo món đồ vừa đổi (chỉ với loại có ghế đi kèm).</summary>
        int Reseat(int k, PgBox b, PgFurn f, PgFurnItem tpl)
        {
            // Returns 0 without changes unless the item's type has a chair type.
            if (f == null || b == null || PlanFurn.ChairType(f.Type) == null) return 0;
            double bx, by, bw, bd;
            RoomRect(k, b, out bx, out by, out bw, out bd);
            return PlanFurn.Reseat(AllFurn(), b.Furn, f, tpl, bx, by, bw, bd);
        }

        /// <summary>Menu chi tiết một món đồ: xoay / sao chép / tựa tường / đổi mẫu / kích thước / xoá.</summary>
        void FurnMenu(FHit fh)
        {
            // Menu items for one furniture piece; it assumes `ContextAt` has already cleared the
            // menu.
            PgFurn f = fh.F;
            PgBox b = fh.B;
            int k = fh.Floor;
            double x0, y0, x1, y1;
            RoomRect(k, b, out x0, out y0, out x1, out y1);
            menu.Items.Add(new ToolStripMenuItem(f.Label + "  " + (f.W / 1000).ToString("0.00", CultureInfo.InvariantCulture) + " × " + (f.D / 1000).ToString("0.00", CultureInfo.InvariantCulture) + " m") { Enabled = false });
            menu.Items.Add("Xoay 90°", null, (s, e) => { ed.Ops.RotateFurn(k, b, f); ed.UpdateUi(); });
            menu.Items.Add("Sao chép  [Ctrl + kéo]", null, (s, e) => CopyFurn(fh));
            menu.Items.Add("Tựa tường gần nhất", null, (s, e) => { ed.Ops.FurnToWall(k, b, f); ed.UpdateUi(); });
            // "Change model" lists the room kind's items of the same type but a different name.
            List<PgFurnItem> alt = ed.Ops.FurnItemsOf(b.Kind).Where(i => i.Type == f.Type && i.Name != f.Name).ToList();
            if (alt.Count > 0)
            {
                ToolStripMenuItem md = new ToolStripMenuItem("Đổi mẫu");
                foreach (PgFurnItem it in alt)
                {
                    PgFurnItem ii = it;
                    md.DropDownItems.Add(it.Label + "  (" + (it.W / 1000).ToString("0.00", CultureInfo.InvariantCulture) + " × " + (it.D / 1000).ToString("0.00", CultureInfo.InvariantCulture) + ")", null,
                        (s, e) => { ed.Ops.ChangeFurnModel(f, ii); ed.UpdateUi(); });
                }
                menu.Items.Add(md);
            }
            double lo, hi, dlo, dhi;
            if (PlanFurn.Sizable(f, out lo, out hi, out dlo, out dhi))
            {
                // Dài: bước 300 trong dải, thêm «hết tường» nếu vừa
                ToolStripMenuItem wl = new ToolStripMenuItem("Dài (dọc tường)");
                // The wall length is the room's x span when `Wall` is 0 or 2, or when `Wall` is
                // negative with a rotation that is a multiple of 180; otherwise it is the y span.
                double wall = f.Wall == 0 || f.Wall == 2 || f.Wall < 0 && f.Rot % 180 == 0 ? x1 - x0 : y1 - y0;
                // Wall length rounded down to 10 mm; 3456 becomes 3450, which is the "full wall"
                // entry.
                double full = Math.Floor(wall / 10) * 10;
                List<double> sizes = new List<double>();
                // Length presets in 300 mm steps inside the allowed range; lo = 800, hi = 2400
                // gives 900, 1200 … 2400.
                for (double v = Math.Ceiling(lo / 300) * 300; v <= hi; v += 300) sizes.Add(v);
                // The full-wall length is offered only when it fits the range, and duplicates are
                // removed below.
                if (wall >= lo && wall <= hi) sizes.Add(full);
                foreach (double v in sizes.Distinct().OrderBy(z => z))
                {
                    double vv = v;
                    wl.DropDownItems.Add((vv / 1000).ToString("0.00", CultureInfo.InvariantCulture) + " m" + (Math.Abs(vv - full) < 1 ? " (hết tường)" : ""), null,
                        (s, e) => { ed.Ops.ResizeFurn(f, vv, f.D); ed.UpdateUi(); });
                }
                menu.Items.Add(wl);
                ToolStripMenuItem dp = new ToolStripMenuItem(f.Type == "TUBEP_L" ? "Dài cạnh phụ" : "Sâu");
                // Depth presets use 300 mm steps for ranges wider than 1 m and 50 mm steps
                // otherwise.
                double step = dhi - dlo > 1000 ? 300 : 50;
                for (double v = Math.Ceiling(dlo / step) * step; v <= dhi; v += step)
                {
                    double vv = v;
                    dp.DropDownItems.Add((vv / 1000).ToString("0.00", CultureInfo.InvariantCulture) + " m", null, (s, e) => { ed.Ops.ResizeFurn(f, f.W, vv); ed.UpdateUi(); });
                }
                menu.Items.Add(dp);
            }
            menu.Items.Add("Xóa " + f.Label + "  [Delete]", null, (s, e) => RemoveFurn(f));
        }

        /// <summary>Sao chép một món đồ.</summary>
        void CopyFurn(FHit fh) { PgFurn nf = ed.Ops.CopyFurn(fh.Floor, fh.B, fh.F); ed.Note = "Đã sao chép " + nf.Label + " — kéo để đặt chỗ khác (Ctrl + kéo: sao chép tiếp, sang phòng / tầng khác cũng được)."; ed.UpdateUi(); }
        static bool IsCutCode(string c) { return c == "MCD" || c == "MCN"; }

        // ==================== Mặt cắt ====================
        /// <summary>Cờ hiển thị; chưa có bảng cờ thì coi như bật.</summary>
        bool Flg(string key) { return ed.GetFlag == null || ed.GetFlag(key); }

        /// <summary>Mặt cắt dưới chuột (bắt 5 px), trên mọi tầng.</summary>
        CHit CutAt(Point m)
        {
            // A hit is within 5 px of the cut line on any floor, including the 350 mm extension
            // past the house, matching how `DrawCuts` draws it.
            if (E == null || O == null) return null;
            for (int k = 0; k < E.Floors.Count; k++)
            {
                foreach (PgCut c in E.Cuts)
                {
                    PointF a = c.AlongY ? Pt(k, c.Pos, -350) : Pt(k, -350, c.Pos);
                    PointF b = c.AlongY ? Pt(k, c.Pos, O.D + 350) : Pt(k, O.W + 350, c.Pos);
                    bool hit = c.AlongY ? Math.Abs(m.X - a.X) <= 5 && m.Y >= Math.Min(a.Y, b.Y) && m.Y <= Math.Max(a.Y, b.Y)
                                        : Math.Abs(m.Y - a.Y) <= 5 && m.X >= Math.Min(a.X, b.X) && m.X <= Math.Max(a.X, b.X);
                    if (hit) return new CHit { Floor = k, C = c };
                }
            }
            return null;
        }

        /// <summary>Tên kế: A…Z cái nào chưa dùng.</summary>
        string NextCutName()
        {
            // Returns the first letter A–Z not in use. After that it falls back to "Z" plus the
            // current cut count.
            for (char ch = 'A'; ch <= 'Z'; ch++)
            {
                string nm = ch.ToString();
                if (!E.Cuts.Any(c => c.Name == nm)) return nm;
            }
            return "Z" + E.Cuts.Count;
        }

        /// <summary>Đường cắt không được chạy dọc trong tường: dời ra khỏi tường; trả về câu ghi chú (rỗng nếu không dời).</summary>
        string CutOffWall(PgCut c)
        {
            // Changes `c.Pos` in place and returns a note suffix. A shift smaller than 1 mm counts
            // as no move.
            double fix = PlanGen.CutNudge(P, c.AlongY, c.Pos);
            if (Math.Abs(fix - c.Pos) < 1) return "";
            c.Pos = fix;
            return " (dời khỏi tường — đường cắt chạy dọc trong tường sẽ gạch cả bức tường)";
        }

        /// <summary>Bắt đầu chèn mặt cắt: chờ bấm vị trí trên mặt bằng.</summary>
        internal void BeginCut(string code)
        {
            // With no layout a blank one is started first, so the cut has a house to lie in.
            if (E == null) ed.StartBlank();                                        // chưa có gì: tự bắt đầu trống
            PendingCut = code;
            Cursor = Cursors.Cross;
            Focus();                                                               // phím Esc
            ed.Note = "Chèn mặt cắt " + (code == "MCD" ? "DỌC" : "NGANG") + ": bấm vị trí trên mặt bằng một tầng (Esc thôi).";
            ed.Rebuild(false);
        }

        /// <summary>Thôi chèn mặt cắt (bấm xong điểm, Esc, hoặc bấm ra ngoài).</summary>
        internal void EndCut(bool say)
        {
            // Returns early when no cut is pending; `say` adds the cancel note.
            if (PendingCut == null) return;
            PendingCut = null;
            Cursor = Cursors.Default;
            if (say) { ed.Note = "Đã thôi chèn mặt cắt."; ed.Rebuild(false); }
            Invalidate();
        }

        /// <summary>Thêm một đường cắt tại điểm bấm (làm tròn 10 mm, kẹp trong nhà).</summary>
        internal void AddCut(double x, double y, string code)
        {
            ed.Push();
            bool ay = code == "MCD";                                               // Mặt Cắt Dọc (đi theo Y) · Mặt Cắt Ngang (đi theo X)
            // The position is clamped into the house and rounded to 10 mm; along Y, x = 3456.7
            // with W = 5000 gives 3460 and x = −200 gives 0. Look direction defaults to −1 along Y
            // and +1 along X.
            PgCut c = new PgCut { Name = NextCutName(), AlongY = ay,
                Pos = Math.Round((ay ? Math.Max(0, Math.Min(O.W, x)) : Math.Max(0, Math.Min(O.D, y))) / 10) * 10,
                Look = ay ? -1 : 1 };
            string nudge = CutOffWall(c);
            E.Cuts.Add(c);
            ed.CutsOn();                                                           // bật hiển thị mặt cắt
            ed.Note = "Mặt cắt " + c.Title + " tại " + (ay ? "x" : "y") + " = " + Math.Round(c.Pos) + nudge + ": khi vẽ, vẽ mặt cắt (MCAT) qua mọi tầng theo cao tầng. " +
                "Kéo đường cắt để dời · R đổi hướng nhìn · Delete xóa.";
            ed.Rebuild(true);
        }

        void MoveCut(PgCut c, double x, double y)
        {
            ed.Push();
            // Uses the same clamping and rounding as `AddCut`, then moves the cut off a wall if
            // needed.
            c.Pos = Math.Round((c.AlongY ? Math.Max(0, Math.Min(O.W, x)) : Math.Max(0, Math.Min(O.D, y))) / 10) * 10;
            string nudge = CutOffWall(c);
            ed.Note = "Mặt cắt " + c.Title + " tại " + (c.AlongY ? "x" : "y") + " = " + Math.Round(c.Pos) + nudge + ".";
            ed.Rebuild(true);
        }

        /// <summary>Tự đặt n mặt cắt theo mặt bằng đã dựng.</summary>
        internal void AutoPlaceCuts(int n)
        {
            if (E == null || P == null) { ed.Say("Chưa có bố trí — bắt đầu trống / từ phương án máy rồi đặt mặt cắt.", true); return; }
            ed.Push();
            // Replaces every existing cut with the automatic set computed from the built plan.
            E.Cuts = PlanGen.AutoCuts(P, n);
            ed.CutsOn();                                                              // tự đặt là muốn thấy ngay
            ed.Note = "Đã đặt " + E.Cuts.Count + " mặt cắt: " + string.Join(", ", E.Cuts.Select(c => c.Title + " " + (c.AlongY ? "x" : "y") + " = " + Math.Round(c.Pos)).ToArray()) +
                ". Kéo đường cắt để dời · R đổi hướng nhìn · Delete xóa · kéo ô MCD / MCN để thêm.";
            ed.Rebuild(true);
        }

        void FlipCut(PgCut c)
        {
            // Flipping the sign of `Look` reverses the viewing arrows.
            ed.Push(); c.Look = -c.Look;
            ed.Note = "Mặt cắt " + c.Title + ": đổi hướng nhìn.";
            ed.Rebuild(true);
        }

        void RemoveCut(PgCut c)
        {
            ed.Push(); E.Cuts.Remove(c);
            ed.Note = "Đã xóa mặt cắt " + c.Name + "-" + c.Name + ".";
            ed.Rebuild(true);
        }

        /// <summary>Menu chi tiết một mặt cắt: đổi hướng nhìn / đổi tên / xóa.</summary>
        void CutMenu(CHit ch)
        {
            PgCut c = ch.C;
            menu.Items.Add(new ToolStripMenuItem("Mặt cắt " + c.Title + " — " + (c.AlongY ? "x" : "y") + " = " + Math.Round(c.Pos)) { Enabled = false });
            menu.Items.Add("Đổi hướng nhìn  [R]", null, (s, e) => FlipCut(c));
            ToolStripMenuItem rn = new ToolStripMenuItem("Đổi tên");
            // Renames are offered for letters A–H. Picking a name already in use swaps names with
            // that cut, so names stay unique.
            for (char ch2 = 'A'; ch2 <= 'H'; ch2++)
            {
                string nm = ch2.ToString();
                if (nm == c.Name) continue;
                rn.DropDownItems.Add(nm + "-" + nm, null, (s, e) =>
                {
                    ed.Push();
                    PgCut other = E.Cuts.FirstOrDefault(z => z.Name == nm);            // tên mặt cắt phải DUY NHẤT: đổi sang tên đang dùng thì đổi chéo với nó
                    if (other != null) other.Name = c.Name;
                    c.Name = nm;
                    ed.Rebuild(true);
                });
            }
            menu.Items.Add(rn);
            menu.Items.Add("Xóa  [Delete]", null, (s, e) => RemoveCut(c));
        }

        /// <summary>Vẽ mặt cắt trên một tầng. Chưa tự đặt đường nào: vẽ mờ các mặt cắt máy sẽ dùng.
        /// Có đường tự đặt: nét đứt + mũi tên hướng nhìn + tên; tắt «Mặt cắt» ở bảng hiển thị thì vẽ mờ, ghi «(tắt)».</summary>
        void DrawCuts(Graphics g, int k)
        {
            if (E == null) return;
            // With no manual cuts, the automatic cuts from `GetDrawCuts` are drawn faint with a
            // note, and only when the plan is built.
            if (E.Cuts.Count == 0)
            {
                List<PgCut> dps = ed.GetDrawCuts != null && P != null ? ed.GetDrawCuts(P) : null;
                if (dps == null || dps.Count == 0) return;
                using (Pen pen = new Pen(Color.FromArgb(120, 230, 120, 40), 1.2f) { DashStyle = DashStyle.DashDot })
                using (SolidBrush br = new SolidBrush(Color.FromArgb(150, 255, 170, 80)))
                using (Font fnt = new Font(EdTheme.F.FontFamily, 7.5f))
                    foreach (PgCut d in dps)
                    {
                        PointF a = d.AlongY ? Pt(k, d.Pos, -350) : Pt(k, -350, d.Pos);            // kéo dài ra ngoài nhà 350
                        PointF b = d.AlongY ? Pt(k, d.Pos, O.D + 350) : Pt(k, O.W + 350, d.Pos);
                        g.DrawLine(pen, a, b);
                        g.DrawString(d.Name + " (tự đặt)", fnt, br, a.X + (d.AlongY ? 3 : -2), a.Y + (d.AlongY ? -14 : 2));
                    }
                return;
            }
            // True means the cut display is on; when off, everything is drawn at low alpha with
            // "(tắt)" appended to the name.
            bool flgOffC = Flg("cut");                                         // bật «Mặt cắt» ở bảng hiển thị
            using (Pen grey = new Pen(Color.FromArgb(flgOffC ? 230 : 70, 230, 120, 40), 2f) { DashStyle = DashStyle.DashDot })
            using (Pen red = new Pen(Color.FromArgb(flgOffC ? 255 : 90, 255, 160, 60), 3f))
            using (SolidBrush rb = new SolidBrush(Color.FromArgb(flgOffC ? 255 : 110, 255, 170, 80)))
            using (Font fnt = new Font(EdTheme.FB.FontFamily, 8.5f, FontStyle.Bold))
                foreach (PgCut c in E.Cuts)
                {
                    PointF a = c.AlongY ? Pt(k, c.Pos, -350) : Pt(k, -350, c.Pos);                       // kéo dài ra ngoài nhà
                    PointF b = c.AlongY ? Pt(k, c.Pos, O.D + 350) : Pt(k, O.W + 350, c.Pos);
                    // A cut is highlighted while hovered or dragged.
                    bool act = chover != null && chover.C == c || cdrag != null && cdrag.C == c;
                    g.DrawLine(act ? red : grey, a, b);
                    // The arrow vector points the viewing way. Along-Y cuts point horizontally by
                    // Look·12 px; along-X cuts are negated because screen y is flipped, so Look =
                    // 1 points up, toward larger plan y.
                    float ux = c.AlongY ? c.Look * 12f : 0, uy = c.AlongY ? 0 : -c.Look * 12f;           // đầu mũi tên: hướng nhìn tới
                    PointF[] ends = { a, b };
                    foreach (PointF en in ends)
                    {
                        g.DrawLine(red, en.X, en.Y, en.X + ux, en.Y + uy);
                        // Triangle tip at 1.5× the vector, with the base corners offset sideways
                        // by 0.4 of it.
                        g.FillPolygon(rb, new[] { new PointF(en.X + ux * 1.5f, en.Y + uy * 1.5f),
                            new PointF(en.X + ux + uy * .4f, en.Y + uy + ux * .4f), new PointF(en.X + ux - uy * .4f, en.Y + uy - ux * .4f) });
                        g.DrawString(c.Name + (flgOffC ? "" : " (tắt)"), fnt, rb, en.X + (c.AlongY ? -4 : -14), en.Y + (c.AlongY ? (en == a ? 2 : -16) : -6));
                    }
                }
        }

        // ==================== Co giãn đồ nội thất ====================

        /// <summary>Cạnh của món đồ co giãn được nằm dưới chuột (5 px): bit 1 = trái, 2 = phải, 4 = trên, 8 = dưới (toạ độ màn hình).</summary>
        FHit FurnEdgeAt(Point m, out int edge)
        {
            // Works in screen pixels, unlike `EdgeAt`. Only sizable items count, and each floor is
            // scanned from its last-drawn item.
            edge = 0;
            if (E == null || O == null) return null;
            for (int k = 0; k < E.Floors.Count; k++)
            {
                foreach (PgBox b in E.Floors[k].Boxes)
                {
                    if (b.Furn.Count == 0) continue;
                    double rx, ry, rw, rd;
                    RoomRect(k, b, out rx, out ry, out rw, out rd);
                    for (int j = b.Furn.Count - 1; j >= 0; j--)
                    {
                        PgFurn f = b.Furn[j];
                        double x, y, w, d;
                        int rot;
                        // The outputs of `Sizable` are only a filter; `Place` overwrites them with
                        // the footprint.
                        if (!PlanFurn.Sizable(f, out x, out y, out w, out d)) continue;
                        PlanFurn.Place(f, rx, ry, rw, rd, out x, out y, out rot, out w, out d);
                        RectangleF r = Rc(k, x - w / 2, y - d / 2, x + w / 2, y + d / 2);
                        if (m.X < r.Left - 5 || m.X > r.Right + 5 || m.Y < r.Top - 5 || m.Y > r.Bottom + 5) continue;
                        int e = 0;
                        // `else if` means the left edge wins over the right, and the top over the
                        // bottom, when an item is under 10 px across.
                        if (Math.Abs(m.X - r.Left) <= 5) e |= 1; else if (Math.Abs(m.X - r.Right) <= 5) e |= 2;
                        if (Math.Abs(m.Y - r.Top) <= 5) e |= 4; else if (Math.Abs(m.Y - r.Bottom) <= 5) e |= 8;
                        // A corner grab keeps only the horizontal bit, so diagonal drags resize
                        // along X only.
                        if (e != 0 && (e & 3) != 0 && (e & 12) != 0) e &= 3;      // kéo góc: chỉ theo trục X
                        if (e != 0) { edge = e; return new FHit { Floor = k, B = b, F = f, R = r }; }
                    }
                }
            }
            return null;
        }

        void FurnResizeTo(Point m)
        {
            if (fsz == null || fsz0 == null) return;
            int k2; double x1, y1;
            // Ignored unless the mouse is on the item's own floor.
            if (!ToPlan(m, out k2, out x1, out y1) || k2 != fsz.Floor) return;
            // Screen bits are converted to plan bits: screen top (4) becomes high y (8) and screen
            // bottom (8) becomes low y (4); left and right stay.
            int edge = (fszEdge & 3) | ((fszEdge & 8) != 0 ? 4 : 0) | ((fszEdge & 4) != 0 ? 8 : 0);   // trên/dưới màn hình → y nhỏ/lớn
            double[] L = null;
            // Each step is computed from the `fsz0` snapshot. The result's fields are then copied
            // into the live object so that references held in hits stay valid.
            PgFurn nf = ed.Ops.FurnResized(fsz.Floor, fsz.B, fsz0, edge, x1, y1, out L);
            PgFurn f = fsz.F;
            f.Name = nf.Name; f.Label = nf.Label; f.File = nf.File; f.Block = nf.Block;
            f.State = nf.State; f.Props = nf.Props; f.W = nf.W; f.D = nf.D; f.Tpl = nf.Tpl;
            f.U = nf.U; f.V = nf.V;
            ed.Note = f.Label + ": " + (f.W / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " × " + (f.D / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " m (kéo cạnh — thả chuột để xong)";
        }

        internal class CHit { public int Floor; public PgCut C; }                          // mặt cắt + số tầng
        /// <summary>
        /// Opening hit, with the screen rectangle used for the hover outline.
        /// </summary>
        internal class OHit { public int Floor; public PgOpen Q; public RectangleF R; }
        internal class BHit { public int Floor; public PgBox B; }                          // khối + số tầng
        /// <summary>
        /// `R` is the footprint in screen pixels.
        /// </summary>
        internal class FHit { public int Floor; public PgBox B; public PgFurn F; public RectangleF R; }  // đồ nội thất + phòng chứa + ô
        /// <summary>
        /// Open room: floor index, box id and room kind, which selects the furniture items.
        /// </summary>
        internal class Sel { public int Floor; public int Box; public string Cell; }

        /// <summary>
        /// `New`, `Move` and `Size` act on module boxes, `NewFurn`, `Furn` and `FSize` on
        /// furniture, `Open` on openings and `Cut` on section lines.
        /// </summary>
        enum Drag { None, New, Move, Size, NewFurn, Furn, Open, Cut, FSize }
    }
}
