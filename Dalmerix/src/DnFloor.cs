using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia {
    /// <summary>
    /// ONE floor (storey) as loaded from its drawing: rooms, doors, windows and the fixed
    /// items (water heaters, kitchen cabinets…).
    /// Coordinates stay in the ORIGINAL drawing space and convert with one offset to the
    /// shared project space.
    /// </summary>
    public class DnFloor {
        public int Index;
        public string Name = "";          // floor name
        public double Elev;               // floor elevation, mm
        public double X0, Y0, X1, Y1;     // extents (original drawing space)
        public double H = 3300;           // ceiling height, mm
        public double Ox, Oy;             // original → shared project space (layout offset)

        public List<DnRoom>  Rooms = new List<DnRoom>();
        public List<DnDoor>  Doors = new List<DnDoor>();   // doors and windows
        public List<DnItem>  Items = new List<DnItem>();
        public List<string>  Notes = new List<string>();

        /// <summary>"A2", "B1"… when the name carries a floor code.</summary>
        public string Code { get { return DnText.FloorCode(Name); } }

        /// <summary>
        /// Drops a room that lies (mostly) ON TOP of a much bigger one. The big room stays;
        /// a note is added for every dropped room.
        /// </summary>
        public void DropOverlaps() {
            // Every room is fixed before its Area and Contains are read below.
            foreach (DnRoom r in Rooms) r.Fix();
            var drop = new HashSet<DnRoom>();
            // Smallest rooms are tested first. A room already dropped is never used as cover for
            // another.
            foreach (var s in Rooms.OrderBy(r => r.Area)) {
                // Only a room of more than 1.5 times the area counts as much bigger, so two
                // overlapping rooms of similar size both stay.
                foreach (var r in Rooms.Where(r => !ReferenceEquals(r, s) && r.Area > s.Area * 1.5 && !drop.Contains(r))) {
                    int sp = 0, od = 0;
                    // Samples the 6×6 cell centres of the small room's extents. A 3000×2400 room
                    // is probed every 500 mm in X and 400 mm in Y, starting at 250 and 200 mm from
                    // its corner.
                    for (int i = 0; i < 6; i++) for (int j = 0; j < 6; j++) {
                        var p = new DnPt(s.X0 + (s.X1 - s.X0) * (i + 0.5) / 6, s.Y0 + (s.Y1 - s.Y0) * (j + 0.5) / 6);
                        if (s.Contains(p)) { sp++; if (r.Contains(p)) od++; }
                    }
                    // Only samples inside the small room count. With 20 such samples, at least 12
                    // must fall in the big room; sp > 0 keeps a room that holds no sample.
                    if (sp > 0 && od >= 0.6 * sp) {   // ≥60% covered by the big room
                        drop.Add(s);
                        Notes.Add("Phòng \"" + s.Name + "\" nằm chồng lên \"" + r.Name + "\" — bỏ qua (sửa bố trí kiến trúc).");
                        break;
                    }
                }
            }
            // Removal waits until the loops end, because they still enumerate Rooms.
            Rooms.RemoveAll(drop.Contains);
        }

        /// <summary>Index of the smallest room containing a point, or -1.</summary>
        public int RoomAt(DnPt p) {
            // The smallest containing room wins, so a room nested in a larger one is chosen over
            // it.
            int best = -1; double ba = double.MaxValue;
            for (int i = 0; i < Rooms.Count; i++) if (Rooms[i].Contains(p) && Rooms[i].Area < ba) { ba = Rooms[i].Area; best = i; }
            return best;
        }

        /// <summary>
        /// Connects doors to the rooms they open between (by probing their two sides), assigns
        /// every item to its room and turns it to face its wall, then adds the kitchen parts.
        /// Run once after rooms are loaded.
        /// </summary>
        public void Link() {
            // Ids are renumbered to list positions, which RoomP, RoomN and Room refer to; dropping
            // rooms afterwards would invalidate them.
            for (int i = 0; i < Rooms.Count; i++) { Rooms[i].Id = i; Rooms[i].Fix(); }
            foreach (var d in Doors) {
                var nw = d.Nw;
                // A 220 mm wall probes 260 mm to each side of the door's middle along Nw.
                double probe = d.T / 2 + 150;             // straddle the wall
                d.RoomP = RoomAt(d.Mid + nw * probe);
                d.RoomN = RoomAt(d.Mid - nw * probe);
                if (d.RoomP == d.RoomN) d.RoomN = -1;          // both probes landed in the same (smallest) room → edge door
                // A window is never Main. A door is Main when one side has no room, or exactly one
                // side is outdoor.
                d.Main = !d.Window && (d.RoomP < 0 || d.RoomN < 0 || (d.RoomP >= 0 && Rooms[d.RoomP].Outdoor) != (d.RoomN >= 0 && Rooms[d.RoomN].Outdoor));   // boundary between indoor and outdoor
            }
            foreach (var it in Items) {
                it.Room = RoomFor(it);
                if (it.Room >= 0) {
                    var poly = Rooms[it.Room].Poly;
                    // dFar measures from the point half the item's depth in front of its centre.
                    double dWall = DnGeo.DistB(poly, it.Wall), dFar = DnGeo.DistB(poly, it.C - it.Back * (it.D / 2));
                    if (dWall > 250) {                     // the item's back stands clear of the room outline
                        // The front is over 50 mm nearer the outline than the back.
                        if (dFar + 50 < dWall) it.Back = -it.Back;   // the item was drawn back-to-front
                        else {
                            // Snap the item to the nearest wall of its room.
                            double d = DnGeo.Near(poly, it.C, out var cp, out int edge, out _);
                            // Snaps only when the nearest edge is within the item's larger side.
                            if (edge >= 0 && d <= Math.Max(it.W, it.D)) {
                                var inw = -DnGeo.Inward(poly, edge);                      // back toward the wall
                                // For unit vectors, |dot| < 0.5 means the back is more than 60°
                                // off the wall normal, so width and depth swap.
                                if (Math.Abs(DnPt.Dot(inw, it.Back)) < 0.5) { var wd = it.W; it.W = it.D; it.D = wd; }   // rotated 90° from the wall
                                it.Back = inw;
                            }
                        }
                    }
                }
            }
            // Must run after every item has its room and final Back, which it reads.
            KitchenParts();
        }

        /// <summary>
        /// Adds a sink and a hob item for every kitchen cabinet whose room has none yet: on a
        /// straight run they sit a fifth of the cabinet width either side of its wall point; on
        /// an L-shaped counter the sink sits at the corner and the hob at the end of the leg.
        /// </summary>
        void KitchenParts() {
            // Cabinets whose plain name holds "DAO" go last, so another cabinet in the same room
            // supplies the parts first. ToList is needed because Items grows inside the loop.
            foreach (var tb in Items.Where(x => x.Type == "TUBEP" && x.Room >= 0).OrderBy(x => DnText.Plain(x.Name).Contains("DAO") ? 1 : 0).ToList()) {
                if (Items.Any(x => x.Room == tb.Room && (x.Type == "CHAU_RUA" || x.Type == "BEP"))) continue;   // re-link safety
                bool island = DnText.Plain(tb.Name).Contains("CHU L");   // L-shaped counter
                // Part depth is capped at 650 mm.
                double dp = Math.Min(650, tb.D);
                var ax = tb.Along * (island ? tb.Side : 1);   // for the L-counter the run follows the leg
                var wp = tb.Wall;
                if (!island) {
                    // A 3000 mm cabinet puts the sink 600 mm to one side and the hob 600 mm to the
                    // other, both half the part depth in from the wall.
                    Items.Add(new DnItem { Type = "CHAU_RUA", Name = tb.Name + " (chậu)", C = wp - ax * (0.2 * tb.W) - tb.Back * (dp / 2), Back = tb.Back, W = 800, D = dp, Room = tb.Room });
                    Items.Add(new DnItem { Type = "BEP",      Name = tb.Name + " (bếp)",  C = wp + ax * (0.2 * tb.W) - tb.Back * (dp / 2), Back = tb.Back, W = 700, D = dp, Room = tb.Room });
                } else {
                    Items.Add(new DnItem { Type = "CHAU_RUA", Name = tb.Name + " (chậu)", C = wp - ax * (dp / 2) - tb.Back * (dp / 2), Back = tb.Back, W = 800, D = dp, Room = tb.Room });
                    // The hob faces along the leg, not the cabinet's back.
                    Items.Add(new DnItem { Type = "BEP",      Name = tb.Name + " (bếp)",  C = wp + ax * (tb.W / 2 - dp / 2) - tb.Back * (tb.D / 2), Back = ax, W = 700, D = dp, Room = tb.Room });
                }
            }
        }

        /// <summary>
        /// The room a given item sits in: among the rooms containing its centre, the one holding
        /// most of its corners (each pulled 60 mm toward the centre); ties go to the smaller room.
        /// </summary>
        int RoomFor(DnItem it) {
            var a = it.Along; var b = it.Back;
            var pts = new[] { it.C + a * (it.W / 2) + b * (it.D / 2), it.C - a * (it.W / 2) + b * (it.D / 2),
                              it.C + a * (it.W / 2) - b * (it.D / 2), it.C - a * (it.W / 2) - b * (it.D / 2) };
            int best = -1, bestHits = -1; double ba = double.MaxValue;
            for (int i = 0; i < Rooms.Count; i++) {
                if (!Rooms[i].Contains(it.C)) continue;
                // Corners are pulled 60 mm inward so an item touching the room outline still
                // scores.
                int hits = pts.Count(p => Rooms[i].Contains(p - (p - it.C).Unit * 60));
                if (hits > bestHits || (hits == bestHits && Rooms[i].Area < ba)) { bestHits = hits; ba = Rooms[i].Area; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Windows are excluded; a door counts for both rooms it joins.
        /// </summary>
        public IEnumerable<DnDoor> DoorsOf(int room) { return Doors.Where(d => !d.Window && (d.RoomP == room || d.RoomN == room)); }
        public IEnumerable<DnItem> ItemsOf(int room, string type) { return Items.Where(i => i.Room == room && i.Type == type); }

        /// <summary>Point in this floor's local coordinates → project space.</summary>
        public DnPt World(DnPt p) { return new DnPt(p.X + Ox, p.Y + Oy); }
        /// <summary>
        /// Inverse of World.
        /// </summary>
        public DnPt Local(DnPt p) { return new DnPt(p.X - Ox, p.Y - Oy); }
    }
}
