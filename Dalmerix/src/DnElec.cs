using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace TorvoLia
{
    /// <summary>Tự động bố trí điện cho một tầng: đèn + công tắc theo phòng, ổ cắm theo đồ đạc,
    /// điều hòa, bình nóng lạnh, tủ điện; chia mạch và vẽ dây, ống điều hòa.</summary>
    public static class DnElec
    {
        #region Tường/Cửa

        /// <summary>Các đoạn tường bị cửa chiếm trên từng cạnh phòng: {cạnh, đầu, cuối, là cửa sổ}.</summary>
        static List<double[]> DoorSpans(DnFloor f, int room)
        {
            DnRoom r = f.Rooms[room];
            var spans = new List<double[]>();
            foreach (DnDoor d in f.Doors)
            {
                // A door counts if it is tied to the room by index, its midpoint lies in the room,
                // or it sits within T/2+200 of the boundary.
                if (d.RoomP != room && d.RoomN != room && f.RoomAt(d.Mid) != room
                    && DnGeo.DistB(r.Poly, d.Mid) > d.T / 2 + 200)
                    continue;
                DnPt pa, pb;
                int ea, eb;
                double sa, sb;
                double da = DnGeo.Near(r.Poly, d.A, out pa, out ea, out sa);
                double db = DnGeo.Near(r.Poly, d.B, out pb, out eb, out sb);
                // Both door ends must project onto this room within the same tolerance.
                if (da > d.T / 2 + 200 || db > d.T / 2 + 200)
                    continue;
                if (ea == eb)
                    spans.Add(new double[] { ea, Math.Min(sa, sb), Math.Max(sa, sb), d.Window ? 1 : 0 });
                else
                {
                    // cửa nằm qua góc: mỗi cạnh lấy 50mm hai bên đầu cửa
                    spans.Add(new double[] { ea, sa - 50, sa + 50, d.Window ? 1 : 0 });
                    // A door across a corner blocks only ±50 around each end. These spans may run
                    // below 0 or past the edge length.
                    spans.Add(new double[] { eb, sb - 50, sb + 50, d.Window ? 1 : 0 });
                }
            }
            return spans;
        }

        /// <summary>Vị trí s trên cạnh e có dính cửa hoặc sát góc tường không?</summary>
        static bool Blocked(DnRoom r, List<double[]> spans, int e, double s, double margin,
            double corner, bool windowsToo)
        {
            double len = DnGeo.EdgeLen(r.Poly, e);
            if (s < corner || s > len - corner)
                return true; // đụng góc tường
            foreach (double[] d in spans)
                if ((int)d[0] == e && (windowsToo || d[3] == 0)
                    && s > d[1] - margin && s < d[2] + margin)
                    return true;
            return false;
        }

        /// <summary>Điểm đặt sát tường gần p</summary>
        public static bool SnapWall(DnFloor f, int room, DnPt p, out DnPt at, out double rot)
        {
            return WallSpot(f, room, p, 60, 600, false, out at, out rot, 80);
        }

        /// <summary>Tìm điểm đặt trên mép tường: đi chữ chi từ vị trí gốc, bước 50mm,
        /// tránh cửa + margin (cửa sổ chỉ khi windowsToo), không sát góc tường.</summary>
        static bool WallSpot(DnFloor f, int room, DnPt p, double margin, double maxShift,
            bool windowsToo, out DnPt at, out double rot, double corner = 200)
        {
            DnRoom r = f.Rooms[room];
            var spans = DoorSpans(f, room);
            DnPt cp; int e; double s0;
            DnGeo.Near(r.Poly, p, out cp, out e, out s0);
            at = cp;
            rot = 0;
            // On failure, at still holds the plain projection onto the wall.
            if (e < 0) return false;
            double len = DnGeo.EdgeLen(r.Poly, e);
            // Zigzag offsets are 0, +50, −50, +100, −100 … up to maxShift. With maxShift 150 there
            // are 7 distinct spots. The search never leaves edge e.
            for (int k = 0; k <= (int)(maxShift / 50); k++)
                foreach (int sg in new[] { 1, -1 })
                {
                    double s = s0 + sg * k * 50;
                    if (s < 0 || s > len)
                        continue;
                    // The corner margin is capped at a third of the edge, so short edges keep a
                    // usable middle. With len 450 and corner 200, s must lie strictly between 150
                    // and 300.
                    if (Blocked(r, spans, e, s, margin, Math.Min(corner, len / 3), windowsToo))
                        continue;
                    at = r.Poly[e] + DnGeo.EdgeDir(r.Poly, e) * s;
                    // Inward angle minus π/2 is the direction along the wall.
                    rot = DnGeo.Inward(r.Poly, e).Ang - Math.PI / 2;
                    return true;
                }
            return false;
        }

        /// <summary>n điểm dàn đều trên phần tường tự do của phòng (bỏ cạnh ngắn hơn 700,
        /// tránh cửa đi + margin, cách hai đầu cạnh 300).</summary>
        static List<Tuple<DnPt, double>> SpreadWall(DnFloor f, int room, int n, double margin)
        {
            DnRoom r = f.Rooms[room];
            var spans = DoorSpans(f, room);
            var res = new List<Tuple<DnPt, double>>();
            var segs = new List<double[]>();
            for (int e = 0; e < r.Poly.Count; e++)
            {
                double len = DnGeo.EdgeLen(r.Poly, e);
                if (len < 700)
                    continue;
                var zone = spans.Where(sp => (int)sp[0] == e && sp[3] == 0)
                    .Select(sp => new[] { sp[1] - margin, sp[2] + margin })
                    .OrderBy(sp => sp[0]).ToList();
                double a = 300;
                foreach (var z in zone)
                {
                    // Free pieces of 300 or less are dropped. Max keeps a going when door zones
                    // overlap.
                    if (z[0] - a > 300) segs.Add(new[] { e, a, z[0] });
                    a = Math.Max(a, z[1]);
                }
                // Example: len 4000 with a door at 1000–1900 and margin 250 gives the zone
                // 750–2150. That leaves pieces 300–750 and 2150–3700.
                if (len - 300 - a > 300) segs.Add(new[] { e, a, len - 300 });
            }
            double total = segs.Sum(x => x[2] - x[1]);
            if (total <= 0 || n <= 0)
                return res;
            for (int k = 0; k < n; k++)
            {
                // Points sit at the centres of n equal shares of the joined free length. With
                // total 2000 and n=2 they fall at 500 and 1500. A point on a boundary goes to the
                // earlier piece.
                double s0 = total * (k + 0.5) / n, acc = 0;
                foreach (var sg in segs)
                {
                    double w = sg[2] - sg[1];
                    if (s0 <= acc + w)
                    {
                        int e = (int)sg[0];
                        DnPt p = r.Poly[e] + DnGeo.EdgeDir(r.Poly, e) * (sg[1] + s0 - acc);
                        res.Add(Tuple.Create(p, DnGeo.Inward(r.Poly, e).Ang - Math.PI / 2));
                        break;
                    }
                    acc += w;
                }
            }
            return res;
        }

        /// <summary>Chiều dài tường tự do của phòng: chu vi trừ mỗi cửa đi (bề rộng + 400).
        /// Cửa sổ không trừ.</summary>
        static double FreeWallLen(DnFloor f, int room)
        {
            DnRoom r = f.Rooms[room];
            var spans = DoorSpans(f, room);
            double perim = 0;
            for (int e = 0; e < r.Poly.Count; e++)
                perim += DnGeo.EdgeLen(r.Poly, e);
            foreach (double[] sp in spans.Where(s => s[3] == 0))
                perim -= (sp[2] - sp[1] + 400);
            return Math.Max(0, perim);
        }

        /// <summary>Lưới điểm rải đều trên diện tích phòng (đèn trần)</summary>
        static List<DnPt> Grid(DnRoom r, double gap, double edge)
        {
            double w = r.X1 - r.X0, h = r.Y1 - r.Y0;
            var pts = new List<DnPt>();
            // Cell counts are rounded, e.g. w=4000 with gap 1800 gives 2. Points sit at cell
            // centres.
            int nx = Math.Max(1, (int)Math.Round(w / gap)), ny = Math.Max(1, (int)Math.Round(h / gap));
            for (int i = 0; i < nx; i++)
                for (int j = 0; j < ny; j++)
                {
                    DnPt p = new DnPt(r.X0 + (i + 0.5) * w / nx, r.Y0 + (j + 0.5) * h / ny);
                    // The edge clearance shrinks to just under half the short side, so narrow
                    // rooms keep their centre points. With h=800 the limit is min(edge, 399).
                    if (!r.Contains(p) || DnGeo.DistB(r.Poly, p) < Math.Min(edge, Math.Min(w, h) / 2 - 1))
                        continue;
                    pts.Add(p);
                }
            if (pts.Count == 0)
                pts.Add(r.Center); // phòng bé hẹp quá lưới rỗng: ít nhất ở tâm
            return pts;
        }

        /// <summary>Cửa vào chính của phòng: ưu tiên cửa ra phòng giao thông, ra ngoài nhà, cửa rộng;
        /// cửa ra sân/ban công bị trừ điểm.</summary>
        static DnDoor EntryDoor(DnFloor f, int room)
        {
            var ds = f.DoorsOf(room).ToList();
            if (ds.Count == 0)
                return null;
            return ds.OrderByDescending(d =>
            {
                // Score is width in metres, +2 toward a circulation room, +1 to outside the house,
                // −1 toward an outdoor room. An 800 door to a hallway scores 2.8 and a 1200
                // exterior door scores 2.2.
                int o = d.Other(room);
                double s = d.W / 1000.0;
                if (o >= 0 && f.Rooms[o].Circulation) s += 2;
                if (o >= 0 && f.Rooms[o].Outdoor) s -= 1;
                if (o < 0) s += 1;
                return s;
            }).First();
        }

        /// <summary>Điểm đặt công tắc cạnh cửa, phía phòng room: cửa mở vào phòng thì theo bản lề chọn
        /// bên trước, không rõ thì bên xa góc tường hơn; thử sát cửa trước, không được thì dời xa hơn.</summary>
        static bool SwitchAt(DnFloor f, DnDoor d, int room, double off, out DnPt at, out double rot)
        {
            at = d.Mid;
            rot = 0;
            if (room < 0)
                return false;
            int side = d.SideOf(room); // phía phòng này
            DnPt o = d.Nw * side;
            DnRoom r = f.Rooms[room];
            DnPt wall = (d.B - d.A).Unit;
            // 2 chỗ: ngoài mép A và ngoài mép B của cửa, lùi thêm off
            DnPt hinge = d.A + o * (d.T / 2) - wall * off;
            DnPt latch = d.B + o * (d.T / 2) + wall * off;
            // The swing normal must lean into this side past 0.3. Near-perpendicular swings are
            // treated as unknown.
            bool goIn = DnPt.Dot(d.N, o) > 0.3;   // cửa mở vào phía phòng này
            var order = new List<DnPt>();
            // Hinge 0 tries the B-side spot first, and Hinge 1 the A-side spot.
            if (goIn && d.Hinge == 0)
            {
                order.Add(latch);
                order.Add(hinge);
            }
            else if (goIn && d.Hinge == 1)
            {
                order.Add(hinge);
                order.Add(latch);
            }
            else
            {
                // cửa mở ra / không rõ: chỗ nào xa góc tường hơn thì trước
                Func<DnPt, double> ang = c =>
                {
                    DnPt cp;
                    int e;
                    double s;
                    DnGeo.Near(r.Poly, c, out cp, out e, out s);
                    // Distance from the projected spot to the nearer end of its wall edge.
                    return e >= 0 ? Math.Min(s, DnGeo.EdgeLen(r.Poly, e) - s) : 0;
                };
                if (ang(hinge) >= ang(latch))
                { order.Add(hinge); order.Add(latch); }
                else
                { order.Add(latch); order.Add(hinge); }
            }
            foreach (DnPt p in order)
            {
                // The spot must be within 120 of a wall, and the room must lie 60 inward.
                // Otherwise it is on a neighbouring room's wall.
                if (DnGeo.DistB(r.Poly, p) > 120 || !r.Contains(p + o * 60))
                    continue; // điểm không nằm sát tường của phòng này
                if (WallSpot(f, room, p, 60, 150, false, out at, out rot, 80))
                    return true;
            }
            // Last resort: a wide 900 search from the first spot, even if it failed the wall test.
            return WallSpot(f, room, order[0], 60, 900, false, out at, out rot, 80);
        }

        static DnDev Dev(string code, DnPt p, double rot, int room, DnFloor f, string grp = "", string note = "")
        {
            // Power and height default from the symbol table, and are 0 for an unknown code.
            DnSym s = DnSym.Of(code);
            return new DnDev
            {
                Code = code, P = p, Rot = rot, Room = room,
                RoomName = room >= 0 ? f.Rooms[room].Name : "", Group = grp, Note = note,
                Pw = s != null ? s.P : 0, H = s != null ? s.H : 0,
            };
        }

        #endregion

        #region Cỡ điều hòa

        /// <summary>Cỡ điều hòa theo diện tích phòng (&lt;15m² 9000BTU, &lt;20m² 12000BTU, &lt;28m² 18000BTU,
        /// còn lại 24000BTU) và công suất điện tương ứng.</summary>
        static string AcSize(double area, out double pw)
        {
            // Thresholds are strict, so exactly 15 m² already gets 12000BTU.
            if (area < 15) { pw = 850; return "9000BTU"; }
            if (area < 20) { pw = 1100; return "12000BTU"; }
            if (area < 28) { pw = 1700; return "18000BTU"; }
            pw = 2300; return "24000BTU";
        }
        #endregion

        public static DnElecResult Layout(DnFloor f, DnOpt o, bool mainPanel)
        {
            var res = new DnElecResult { F = f };
            List<DnDev> devs = res.Devs;
            // Keys run K1, K2 … within one Layout call. Link fields refer to them.
            int key = 0;
            Func<DnDev, DnDev> add = d =>
            {
                d.Key = "K" + (++key);
                devs.Add(d);
                return d;
            };

            // 1) Đèn + công tắc theo phòng
            for (int ri = 0; ri < f.Rooms.Count; ri++)
            {
                DnRoom r = f.Rooms[ri];
                string kind = r.Kind;
                DnPt c = r.Center;
                double a = r.Area;
                var groups = new List<string>();
                Action<string, DnPt, string> light = (code, p, g) =>
                {
                    // đèn âm trần lỗ khoét 90
                    if (code == "DEN_AM" && o.Downlight == 90)
                        code = "DEN_AM90";
                    add(Dev(code, p, 0, ri, f, g));
                    if (!groups.Contains(g))
                        groups.Add(g);
                };
                Action<string, DnPt, string> wallLight = (code, near, g) =>
                {
                    DnPt at;
                    double rot;
                    if (!WallSpot(f, ri, near, 150, 1200, false, out at, out rot, 200))
                        return;
                    add(Dev(code, at, rot, ri, f, g));
                    if (!groups.Contains(g))
                        groups.Add(g);
                };

                switch (kind)
                {
                    case "PN":
                    case "PLV":
                        if (o.Fan && kind == "PN")
                            light("QUAT_TRAN", c, "A");
                        else
                            light("DEN_OP", c, "A");
                        // Extra downlights form group B and skip points within 800 of the centre
                        // fixture.
                        if (a >= 11)
                            foreach (DnPt p in Grid(r, 1800, 600))
                                if (p.Dist(c) > 800)
                                    light("DEN_AM", p, "B");
                        break;
                    case "KHACH":
                    case "SHC":
                        // From 16 m² a chandelier takes the centre as group B, and downlights keep
                        // 900 clear of it.
                        bool big = a >= 16;
                        var kg = Grid(r, o.LightGap, 500);
                        foreach (DnPt p in kg)
                            if (!big || p.Dist(c) > 900)
                                light("DEN_AM", p, "A");
                        if (big)
                            light("DEN_CHUM", c, "B");
                        if (o.Fan && kind == "KHACH" && !big)
                            light("QUAT_TRAN", c, "B");
                        break;
                    case "BEP":
                    case "AN":
                        DnItem ban = f.ItemsOf(ri, "BANAN").FirstOrDefault();
                        // Downlights keep 700 from the dining table, where the pendant hangs.
                        foreach (DnPt p in Grid(r, o.LightGap, 500))
                            if (ban == null || p.Dist(ban.C) > 700)
                                light("DEN_AM", p, "A");
                        if (ban != null)
                            light("DEN_THA", ban.C, "B"); // đèn thả trên bàn ăn
                        break;
                    case "WC":
                        light("DEN_OPCA", c, "A");
                        foreach (DnItem lv in f.ItemsOf(ri, "LAVABO"))
                            wallLight("DEN_GUONG", lv.Wall, "B"); // đèn gương trên lavabo
                        DnDoor door = EntryDoor(f, ri);
                        DnPt far = c;
                        if (door != null)
                        {
                            // The exhaust fan goes 55% of the way from the centre toward the
                            // vertex farthest from the door. Centre (0,0) and vertex (2000,1000)
                            // give (1100,550).
                            double max = -1; // đẩy quạt hút về góc xa cửa
                            foreach (DnPt v in r.Poly)
                            {
                                double dd = v.Dist(door.Mid);
                                if (dd > max) { max = dd; far = v; }
                            }
                        }
                        DnPt fan = c + (far - c) * 0.55;
                        if (!r.Contains(fan))
                            fan = c; // phòng lõm: điểm lọt ra ngoài thì về tâm
                        light("QUAT_HUT", fan, "C");
                        break;
                    case "HALL":
                        if (a < 2.5)
                            light("DEN_AM", c, "A");
                        else
                            foreach (DnPt p in Grid(r, o.LightGap, 450))
                                light("DEN_AM", p, "A");
                        break;
                    case "THANG":
                        wallLight("DEN_TUONG", c, "A");
                        break;
                    case "THO":
                        light("DEN_OP", c, "A");
                        break;
                    case "BAL":
                    case "STHUONG":
                    case "SAN":
                        DnDoor entry = EntryDoor(f, ri);
                        if (entry != null)
                        {
                            DnPt o2 = entry.Nw * entry.SideOf(ri);
                            // Wall light on this room's side of the entry, 450 past door edge B.
                            wallLight("DEN_TUONG", entry.B + o2 * (entry.T / 2) + (entry.B - entry.A).Unit * 450, "A");
                        }
                        else
                            wallLight("DEN_TUONG", c, "A");
                        break;
                    case "XE":
                        foreach (DnPt p in Grid(r, 2500, 800))
                            light("DEN_TUYP", p, "A");
                        break;
                    case "KHO":
                    case "GIAT":
                        light("DEN_OP", c, "A");
                        break;
                    // No lights here, so groups stays empty and no switch is placed.
                    case "TM":
                    case "GT":
                        break;
                    default:
                        if (a >= 15)
                            foreach (DnPt p in Grid(r, o.LightGap, 500))
                                light("DEN_AM", p, "A");
                        else
                            light("DEN_OP", c, "A");
                        break;
                }

                // Công tắc: số phím theo số nhóm đèn của phòng
                if (groups.Count > 0)
                {
                    // WC/phòng ngoài trời: công tắc đặt ở phòng trong nhà bên kia cửa vào
                    DnDoor switchDoor = EntryDoor(f, ri);
                    int switchRoom = ri;
                    // A WC or outdoor room whose entry opens onto an indoor room gets its switch
                    // in that room. Owner still records the room being controlled.
                    bool hasUpper = (kind == "WC" || r.Outdoor) && switchDoor != null
                        && switchDoor.Other(ri) >= 0 && !f.Rooms[switchDoor.Other(ri)].Outdoor;
                    if (hasUpper)
                        switchRoom = switchDoor.Other(ri);
                    // Stairs always get a two-way switch. Otherwise gang count follows the number
                    // of light groups, capped at three.
                    string symbol = kind == "THANG" ? "CT_DAO"
                        : groups.Count == 1 ? "CT1" : groups.Count == 2 ? "CT2" : "CT3";
                    DnPt headP = default(DnPt);
                    double headRot = 0;
                    bool dualSide = false;
                    DnItem bed = kind == "PN" && o.BedSwitch ? f.ItemsOf(ri, "GIUONG").FirstOrDefault() : null;
                    if (bed != null)
                        // phòng ngủ: thêm công tắc đảo ở đầu giường
                        dualSide = BedSide(f, ri, bed, out headP, out headRot);
                    if (dualSide)
                        symbol = groups.Count == 1 ? "CT_DAO" : groups.Count == 2 ? "CT2_DAO" : "CT3_DAO";
                    DnPt at;
                    double rot;
                    bool ok;
                    if (switchDoor != null)
                        ok = SwitchAt(f, switchDoor, switchRoom, 200, out at, out rot);
                    else
                        ok = WallSpot(f, ri, c, 150, 3000, false, out at, out rot, 200);
                    if (ok)
                    {
                        // Group holds the letters in first-use order, e.g. "AB".
                        DnDev sw = add(Dev(symbol, at, rot, switchRoom, f, string.Concat(groups), ""));
                        sw.Owner = ri; // phòng mà công tắc điều khiển
                        // Rooms are processed in order and filtered by Room, so only this room's
                        // lights are linked.
                        foreach (DnDev d in devs.Where(x => x.Room == ri && x.Grp == 'L'))
                            d.Link = sw.Key; // đèn phòng gắn vào công tắc này
                        if (dualSide)
                        {
                            // Placed in the bedroom itself and linked to the door switch, so
                            // wiring treats it as a slave.
                            DnDev head = add(Dev("CT_DAO", headP, headRot, ri, f, "A", "Đầu giường"));
                            head.Owner = ri;
                            head.Link = sw.Key; // công tắc đầu giường nối về công tắc cửa
                            head.H = 900; // công tắc đầu giường cao 0,9m
                        }
                    }
                    else
                        res.Notes.Add("Không tìm được chỗ đặt công tắc " + r.Name);
                }
            }

            // 2) Ổ cắm + thiết bị lớn theo phòng
            for (int ri = 0; ri < f.Rooms.Count; ri++)
            {
                DnRoom r = f.Rooms[ri];
                string kind = r.Kind;
                // Counts only sockets added during this room's pass.
                int mark = devs.Count;

                // Ổ cạnh đồ đạc: điểm trên tường gần near; bỏ nếu near xa tường hoặc đã có ổ cùng loại gần đó
                Func<string, DnPt, double, string, DnDev> place = (code, near, shift, note) =>
                {
                    DnPt at;
                    double rot;
                    // The wall spot is found first. The furniture point itself must also lie
                    // within 450 of a wall.
                    if (!WallSpot(f, ri, near, 120, shift, false, out at, out rot, 200))
                        return null;
                    if (DnGeo.DistB(r.Poly, near) > 450)
                        return null;
                    // Avoids a second socket of the same code within 300. OC_R sockets must also
                    // share the note, so hob and hood sockets can sit at the same spot.
                    if (devs.Any(x => x.Room == ri && x.Grp == 'S' && x.P.Dist(at) < 300 && x.Code == code
                        && (code != "OC_R" || x.Note == note)))
                        return null;
                    DnDev d = Dev(code, at, rot, ri, f, "", note);
                    return add(d);
                };

                foreach (DnItem li in f.Items.Where(x => x.Room == ri))
                    switch (li.Type)
                    {
                        case "GIUONG":
                            place("OC", li.Wall + li.Along * (li.W / 2 + 400), 250, "");
                            place("OC", li.Wall - li.Along * (li.W / 2 + 400), 250, "");
                            break;
                        case "BANHOC":
                            place("OC", li.Wall + li.Along * (li.W / 4), 400, "");
                            break;
                        case "TV":
                            place("OC", li.Wall + li.Along * 250, 400, "TV"); // gần chỗ đặt TV
                            break;
                        case "SOFA":
                            place("OC", li.Wall + li.Along * (li.W / 2 + 200), 500, "");
                            break;
                        case "TU_LANH":
                            place("OC", li.Wall, 400, "Tủ lạnh");
                            break;
                        case "BAN_THO":
                            place("OC_CAO", li.Wall + li.Along * (li.W / 2 - 150), 300, "Đèn thờ");
                            break;
                        case "LAVABO":
                            if (kind == "WC")
                                place("OC_KN", li.Wall + li.Along * (li.W / 2 + 200), 400, ""); // cạnh chậu
                            break;
                        case "MAY_GIAT":
                            place("OC_KN", li.Wall + li.Along * (li.W / 2 + 150), 400, "Máy giặt"); // cạnh máy
                            break;
                        case "MAY_RUA_BAT":
                        case "MAY_LOC":
                            place("OC", li.Wall, 300,
                                li.Type == "MAY_LOC" ? "Máy lọc nước" : "Máy rửa bát");
                            break;
                        case "CHAU_RUA":
                            if (kind != "WC")
                                place("OC", li.Wall + li.Along * (li.W / 2 + 100), 400, "Máy lọc nước"); // cạnh chậu rửa
                            break;
                        case "LO":
                        case "TUBEP_CAO":
                            place("OC_CAO", li.Wall, 400, "Lò");
                            break;
                        case "TUBEP":
                            // Ổ cao trên tủ bếp, mỗi 1200mm một ổ, bỏ chỗ trùng chậu rửa/bếp
                            int ben = Math.Max(1, (int)Math.Round(li.W / 1200)); // ít nhất 1 ổ
                            var hobs = f.Items.Where(x => x.Room == ri && (x.Type == "CHAU_RUA" || x.Type == "BEP"))
                                .Select(x => x.C).ToList();
                            for (int k = 0; k < ben; k++)
                            {
                                DnPt bt = li.Wall + li.Along * (-li.W / 2 + li.W * (k + 0.5) / ben);
                                // Skips sockets within 400 along the counter from a sink or hob
                                // centre.
                                if (hobs.Any(a => Math.Abs(DnPt.Dot(a - bt, li.Along)) < 400))
                                    continue; // trùng chậu rửa/bếp
                                var d0 = place("OC_CAO", bt, 200, "");
                                if (d0 != null)
                                    d0.Note = "";
                            }
                            break;
                        case "BEP":
                            // Socket goes behind the hob if the wall is within 450. Otherwise it
                            // uses the nearest wall point, and is dropped beyond 1800.
                            DnPt socket = DnGeo.DistB(r.Poly, li.Wall) <= 450
                                ? li.Wall // bếp sát tường: ổ ngay sau bếp
                                : NearPt(r.Poly, li.C);
                            if (socket.Dist(li.C) > 1800)
                                break; // tường quá xa bếp thì bỏ
                            DnDev cook = place("OC_R", socket, 400, "Bếp từ");
                            if (cook != null)
                            {
                                // Overrides the table power and height for the hob socket.
                                cook.Pw = 4000; // bếp từ 4000W
                                cook.H = 600;
                                cook.Dedicated = true; // mạch riêng
                            }
                            // The hood socket is added here only when no hood is drawn. A drawn
                            // hood gets its own socket under HUT_MUI.
                            if (o.Hood && !f.ItemsOf(ri, "HUT_MUI").Any()
                                && (place("OC_R", socket, 450, "Hút mùi") is DnDev hot))
                            {
                                hot.Pw = 200;
                                hot.H = 2100;
                            }
                            break;
                        case "HUT_MUI":
                            DnDev hut = place("OC_R", li.Wall, 250, "Hút mùi");
                            if (hut != null)
                            {
                                hut.Pw = 200;
                                hut.H = 2100;
                            }
                            break;
                    }

                // Số ổ tối thiểu theo loại phòng; thiếu thì rải thêm lên tường tự do
                int have = devs.Skip(mark).Count(x => x.Grp == 'S');
                int need = 0;
                // In metres, to match the per-metre divisors below.
                double perim = FreeWallLen(f, ri) / 1000.0;
                switch (kind)
                {
                    case "PN":
                        if (!f.ItemsOf(ri, "GIUONG").Any())
                            need = Math.Max(3, (int)Math.Round(perim / 3.5));
                        else
                            need = 3;
                        break;
                    case "PLV":
                        need = Math.Max(3, (int)Math.Round(perim / 3.0));
                        break;
                    case "KHACH":
                    case "SHC":
                        need = Math.Max(3, (int)Math.Round(perim / 4.0));
                        break;
                    case "BEP":
                        need = f.ItemsOf(ri, "TUBEP").Any() ? 0 : 3;
                        break;
                    case "AN":
                        need = 1;
                        break;
                    case "THO":
                        need = f.ItemsOf(ri, "BAN_THO").Any() ? 0 : 1;
                        break;
                    case "HALL":
                        need = r.Area >= 6 ? 1 : 0;
                        break;
                    case "XE":
                        need = 2;
                        break;
                    case "GIAT":
                        need = f.ItemsOf(ri, "MAY_GIAT").Any() ? 0 : 1;
                        break;
                    case "STHUONG":
                    case "SAN":
                        need = 1;
                        break;
                    case "KHO":
                    case "WC":
                    case "THANG":
                    case "TM":
                    case "GT":
                    case "BAL":
                        need = 0;
                        break;
                    default:
                        need = r.Area >= 6 ? 1 : 0;
                        break;
                }
                if (need > have)
                {
                    // The ternary binds loosest. Kitchen gets high sockets, laundry or outdoor
                    // rooms get splash-proof ones, the altar room gets high ones, the rest get OC.
                    string sym = kind == "BEP" ? "OC_CAO" : kind == "GIAT" || r.Outdoor ? "OC_KN" : kind == "THO" ? "OC_CAO" : "OC";
                    // rải đều, bỏ điểm gần ổ đã có (< 900)
                    foreach (Tuple<DnPt, double> spt in SpreadWall(f, ri, need, 250))
                    {
                        if (devs.Count(x => x.Room == ri && x.Grp == 'S') >= need)
                            break;
                        if (!devs.Any(x => x.Room == ri && x.Grp == 'S' && x.P.Dist(spt.Item1) < 900))
                            add(Dev(sym, spt.Item1, spt.Item2, ri, f));
                    }
                }

                // Điều hòa dàn treo tường theo diện tích
                if ((kind == "PN" || kind == "KHACH" || kind == "SHC" || kind == "PLV") && r.Area >= 7)
                {
                    double pw;
                    string btu = AcSize(r.Area, out pw);
                    DnItem ac = f.ItemsOf(ri, "DIEUHOA").FirstOrDefault();
                    DnPt at = default(DnPt);
                    double rot = 0;
                    bool ok = false;
                    if (ac != null)
                    {
                        // A drawn unit snaps within 100, windows included. If that fails it keeps
                        // its drawn spot, facing away from Back.
                        ok = WallSpot(f, ri, ac.Wall, 0, 100, true, out at, out rot, 200);
                        if (!ok)
                        {
                            at = ac.Wall;
                            rot = (-ac.Back).Ang - Math.PI / 2;
                            ok = true;
                        }
                    }
                    else if (o.AutoAC)
                    {
                        // có giường: tường đối diện đầu giường
                        DnPt aim = r.Center;
                        DnItem bed = f.ItemsOf(ri, "GIUONG").FirstOrDefault();
                        if (bed != null)
                        {
                            DnPt? hit = Ray(r.Poly, bed.C, -bed.Back);
                            aim = hit ?? r.Center;
                        }
                        else
                        {
                            // có TV: cạnh TV
                            DnItem tv = f.ItemsOf(ri, "TV").FirstOrDefault();
                            if (tv != null)
                                aim = tv.Wall + tv.Along * (tv.W / 2 + 700);
                            else
                            {
                                // còn lại: giữa cạnh tường tự do dài nhất
                                int big = LongestFreeEdge(f, ri);
                                if (big >= 0)
                                    aim = (r.Poly[big] + r.Poly[(big + 1) % r.Poly.Count]) * 0.5;
                            }
                        }
                        // Auto units keep 500 from doors and corners and may slide up to 2000.
                        ok = WallSpot(f, ri, aim, 500, 2000, false, out at, out rot, 500);
                    }
                    if (ok)
                    {
                        DnDev ad = add(Dev("DH", at, rot, ri, f, "", "ĐH " + btu));
                        ad.Auto = ac == null; // máy tự đặt, không có trong bản vẽ
                        // Power is carried on the dedicated socket so it is not counted twice.
                        ad.Pw = 0; // công suất tính ở ổ riêng
                        DnPt dir = DnPt.Dir(rot);
                        // Dir(rot) runs along the wall, so the socket is tried 650 to either side.
                        if (!(WallSpot(f, ri, at + dir * 650, 50, 300, true, out DnPt op, out double oro, 200)
                            || WallSpot(f, ri, at - dir * 650, 50, 300, true, out op, out oro, 200)))
                            continue; // không có chỗ cho ổ cạnh máy
                        DnDev of = add(Dev("OC_R", op, oro, ri, f, "", "ĐH"));
                        of.Pw = pw;
                        of.H = 2200;
                        of.Dedicated = true;
                        // The link makes Circuits put the socket and the unit on one R circuit.
                        of.Link = ad.Key;
                    }
                }

                // WC có sen/bồn tắm: bình nóng lạnh (theo bản vẽ hoặc tự đặt cạnh sen/bồn)
                if (kind == "WC" && (f.ItemsOf(ri, "SEN").Any() || f.ItemsOf(ri, "BON_TAM").Any()))
                {
                    DnItem bnl = f.ItemsOf(ri, "BNL").FirstOrDefault();
                    DnPt bp = default(DnPt);
                    double brot = 0;
                    bool bok = false;
                    if (bnl != null)
                    {
                        bok = WallSpot(f, ri, bnl.Wall, 0, 100, true, out bp, out brot, 200);
                        if (!bok)
                        {
                            bp = bnl.Wall;
                            brot = (-bnl.Back).Ang - Math.PI / 2;
                            bok = true;
                        }
                    }
                    else if (o.AutoHeater)
                    {
                        // First() always has an item because the enclosing test found a shower or
                        // tub.
                        DnItem sh = f.ItemsOf(ri, "SEN").Concat(f.ItemsOf(ri, "BON_TAM")).First();
                        bok = WallSpot(f, ri, HeaterAim(f, ri, sh), 300, 1500, true, out bp, out brot, 350);
                    }
                    if (bok)
                    {
                        DnDev hot = add(Dev("BNL", bp, brot, ri, f, "", "BNL 30L"));
                        hot.Auto = bnl == null; // tự đặt
                        hot.Dedicated = true;
                        // công tắc bình nóng lạnh đặt cạnh công tắc đèn của WC
                        DnDev roomSw = devs.FirstOrDefault(x => x.Grp == 'K' && x.Owner == ri);
                        if (roomSw != null)
                        {
                            DnPt perp = DnPt.Dir(roomSw.Rot);
                            if (WallSpot(f, roomSw.Room, roomSw.P + perp * 180, 30, 300, false, out DnPt pos, out double prot, 200)
                                || WallSpot(f, roomSw.Room, roomSw.P - perp * 180, 30, 300, false, out pos, out prot, 200))
                            {
                                DnDev plug = add(Dev("CT_BNL", pos, prot, roomSw.Room, f));
                                plug.Link = hot.Key;
                                plug.Dedicated = true;
                            }
                        }
                    }
                }
            }

            // Outdoor units need every indoor unit placed. The panel comes last so its clash test
            // sees all devices.
            PlaceOutdoor(f, devs, add);
            res.Panel = PlacePanel(f, mainPanel, devs, add, res.Notes);
            return res;
        }

        /// <summary>Chỗ đặt công tắc đầu giường: thử từng cặp hai bên đầu giường, không đè lên giường,
        /// chọn điểm xa góc tường hơn.</summary>
        static bool BedSide(DnFloor f, int room, DnItem bed, out DnPt at, out double rot)
        {
            at = default(DnPt);
            rot = 0;
            DnRoom r = f.Rooms[room];
            var cands = new List<Tuple<DnPt, bool>>();
            foreach (int sg in new[] { 1, -1 })
                cands.Add(Tuple.Create(bed.Wall + bed.Along * (sg * (bed.W / 2 + 120)), true));
            foreach (int sg in new[] { 1, -1 })
                cands.Add(Tuple.Create(bed.Wall + bed.Along * (sg * (bed.W / 2 + 60)) - bed.Back * 350, true));
            foreach (int sg in new[] { 1, -1 })
                cands.Add(Tuple.Create(bed.Wall + bed.Along * (sg * (bed.W / 2 + 120)), false));
            for (int g = 0; g < cands.Count; g += 2)
            {
                double best = -1;
                foreach (var cd in cands.Skip(g).Take(2))
                {
                    DnPt q;
                    double qr;
                    if (DnGeo.DistB(r.Poly, cd.Item1) > 300
                        || !WallSpot(f, room, cd.Item1, 80, 150, cd.Item2, out q, out qr, 150)
                        || q.Dist(cd.Item1) > 450)
                        continue;
                    double along = DnPt.Dot(q - bed.C, bed.Along);
                    double back = DnPt.Dot(q - bed.C, bed.Back);
                    // Rejects spots inside the bed footprint widened by 40 at the sides and by 50
                    // and 80 along its depth.
                    if (Math.Abs(along) < bed.W / 2 + 40 && back > -bed.D / 2 - 50 && back < bed.D / 2 + 80)
                        continue; // nằm trong phạm vi giường
                    // Distance to the nearest polygon vertex. The larger one keeps the switch away
                    // from corners.
                    double corner = r.Poly.Min(v => v.Dist(q));
                    if (corner > best)
                    {
                        best = corner;
                        at = q;
                        rot = qr;
                    }
                }
                // The first pair with any valid spot wins. Later pairs are not tried.
                if (best >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>Điểm ngắm đặt bình nóng lạnh: bên sen/bồn tắm gần tâm phòng hơn.</summary>
        public static DnPt HeaterAim(DnFloor f, int room, DnItem sh)
        {
            DnPt c = f.Rooms[room].Center;
            DnPt p1 = sh.Wall + sh.Along * (sh.W / 2 + 350);
            DnPt p2 = sh.Wall - sh.Along * (sh.W / 2 + 350);
            return p1.Dist(c) < p2.Dist(c) ? p1 : p2;
        }

        /// <summary>Cạnh có phần tường tự do dài nhất (mỗi cửa trừ bề rộng + 600), -1 nếu không có.</summary>
        static int LongestFreeEdge(DnFloor f, int room)
        {
            DnRoom r = f.Rooms[room];
            var spans = DoorSpans(f, room);
            int best = -1;
            double max = 0;
            for (int e = 0; e < r.Poly.Count; e++)
            {
                double free = DnGeo.EdgeLen(r.Poly, e)
                    - spans.Where(s => (int)s[0] == e).Sum(s => s[2] - s[1] + 600);
                if (free > max)
                {
                    max = free;
                    best = e;
                }
            }
            return best;
        }

        /// <summary>Giao điểm gần nhất của tia từ p theo dir với đa giác (bỏ qua đoạn đầu dài 1 lần dir).</summary>
        public static DnPt? Ray(List<DnPt> poly, DnPt p, DnPt dir)
        {
            double best = double.MaxValue;
            DnPt? hit = null;
            for (int i = 0, n = poly.Count; i < n; i++)
            {
                DnPt a = poly[i];
                DnPt b = poly[(i + 1) % n];
                DnPt e = b - a;
                double den = DnPt.Cross(dir, e);
                if (Math.Abs(den) < 1e-9)
                    continue;
                double t = DnPt.Cross(a - p, e) / den;
                double u = DnPt.Cross(a - p, dir) / den;
                // t > 1 ignores hits closer than one dir length from p. u in [0,1] keeps the hit
                // on the edge.
                if (t > 1 && u >= 0 && u <= 1 && t < best)
                {
                    best = t;
                    hit = p + dir * t;
                }
            }
            return hit;
        }

        /// <summary>Tủ điện: tủ tổng cạnh cửa chính; tủ tầng ở hành lang/sảnh/phòng khách gần thang;
        /// không được thì trong phòng lớn nhất.</summary>
        static DnPanel PlacePanel(DnFloor f, bool main, List<DnDev> devs, Func<DnDev, DnDev> add, List<string> notes)
        {
            var pn = new DnPanel { Main = main, Floor = f.Code, Code = main ? "TĐT" : "TĐ-" + f.Code };
            DnPt at = default(DnPt);
            double rot = 0;
            bool ok = false;
            int room = -1;
            if (main)
            {
                // Uses the widest non-window main door. RoomP is preferred unless it is outdoor.
                DnDoor door = f.Doors.Where(x => x.Main && !x.Window).OrderByDescending(x => x.W).FirstOrDefault();
                if (door != null)
                {
                    room = door.RoomP >= 0 && !f.Rooms[door.RoomP].Outdoor ? door.RoomP : door.RoomN;
                    if (room >= 0)
                    {
                        ok = SwitchAt(f, door, room, 700, out at, out rot);
                        // A spot within 400 of another device moves farther along, to 1100 from
                        // the door.
                        if (ok && devs.Any(x => x.P.Dist(at) < 400))
                            ok = SwitchAt(f, door, room, 1100, out at, out rot); // trùng thiết bị khác: dời xa hơn
                    }
                }
            }
            if (!ok)
            {
                DnPt? st = f.Rooms.Where(r => r.Kind == "THANG").Select(r => (DnPt?)r.Center).FirstOrDefault();
                var cands = f.Rooms.Where(r => r.Kind == "HALL" || r.Kind == "SHC" || r.Kind == "KHACH")
                    .OrderBy(r => st.HasValue ? DnGeo.DistB(r.Poly, st.Value) : 0)
                    .ThenByDescending(r => r.Area).ToList();
                foreach (DnRoom h in cands)
                {
                    DnPt near = st.HasValue ? NearPt(h.Poly, st.Value) : h.Center;
                    if (WallSpot(f, h.Id, near, 350, 2000, false, out at, out rot, 350)
                        && !devs.Any(x => x.P.Dist(at) < 350))
                    {
                        ok = true;
                        room = h.Id;
                        break;
                    }
                }
            }
            if (!ok && f.Rooms.Count > 0)
            {
                DnRoom biggest = f.Rooms.OrderByDescending(x => x.Area).First();
                // Final fallback: the largest room, searching up to 5000 from its centre.
                ok = WallSpot(f, biggest.Id, biggest.Center, 350, 5000, false, out at, out rot, 350);
                room = biggest.Id;
            }
            if (!ok)
            {
                notes.Add("Không tìm được chỗ đặt tủ điện tầng " + f.Name);
                // P stays unset when no spot is found.
                return pn;
            }
            pn.P = at;
            pn.Rot = rot;
            DnDev pd = add(Dev(main ? "TDT" : "TD", at, rot, room, f, "", pn.Code));
            // Replaces the counter key. The K number used by add is not reused.
            pd.Key = "PANEL";
            return pn;
        }

        static DnPt NearPt(List<DnPt> poly, DnPt p)
        {
            DnPt at;
            int e;
            double s;
            DnGeo.Near(poly, p, out at, out e, out s);
            return at;
        }

        /// <summary>Chia mạch: chiếu sáng theo phòng, ổ cắm khô và khu ướt, mạch riêng cho thiết bị lớn,
        /// mạch riêng cho từng bình nóng lạnh; thiết bị còn lại vào mạch ổ gần nhất.</summary>
        public static void Circuits(DnFloor f, DnPanel pn, List<DnDev> devs, DnOpt o)
        {
            // Cleared first, so calling again rebuilds the circuits from scratch.
            pn.Circuits.Clear();
            Func<DnDev, double> dist = d => d.P.Dist(pn.P);
            int nl = 0, so = 0, nw = 0, chk = 0;

            // Chiếu sáng: đèn + công tắc gom theo phòng, phòng gần tủ trước
            var lights = devs.Where(d => d.Grp == 'L' || d.Grp == 'K' && d.Code != "CT_BNL").ToList();
            DnCircuit cur = null;
            // Switches are grouped by Owner, the room they control, not by the room they sit in. A
            // WC switch mounted in the hallway therefore stays with the WC lights.
            foreach (var grp in lights.GroupBy(d => d.Grp == 'K' && d.Owner >= 0 ? d.Owner : d.Room)
                .OrderBy(g => g.Min(dist)))
            {
                int n = grp.Count(d => d.Grp == 'L');
                double pw = grp.Sum(d => d.Pw);
                // A room's group is never split. A new circuit opens only between rooms, when the
                // light count would pass MaxLight or the power would pass 1500 W, so a single
                // large room can go over both limits.
                if (cur == null || cur.Points + n > o.MaxLight || cur.Devs.Sum(d => d.Pw) + pw > 1500)
                {
                    nl++;
                    cur = new DnCircuit { Kind = "L", Code = "L" + nl, Name = "Chiếu sáng " + nl };
                    pn.Circuits.Add(cur);
                }
                cur.Devs.AddRange(grp);
            }

            // Ổ cắm: khô trước, khu ướt sau
            foreach (bool wet in new[] { false, true })
            {
                cur = null;
                // Dedicated sockets are left out here because each gets its own R circuit below.
                var socks = devs.Where(d => d.Grp == 'S' && !d.Dedicated && IsWet(f, d) == wet).ToList();
                var groups = socks.GroupBy(d => d.Room).OrderBy(g => g.Min(dist)).Select(g => g.ToList()).ToList();
                if (o.SocketPerRoom)
                    groups = MergeMinor(f, groups);
                foreach (List<DnDev> grp in groups)
                {
                    // In per-room mode every room group starts a fresh circuit. Otherwise groups
                    // fill circuits in panel-distance order until MaxSocket is reached.
                    if (o.SocketPerRoom)
                        cur = null;
                    foreach (DnDev dv in grp)
                    {
                        if (cur == null || cur.Devs.Count >= o.MaxSocket)
                        {
                            if (wet)
                            {
                                nw++;
                                cur = new DnCircuit { Kind = "W", Code = "W" + nw, Name = "Ổ cắm khu ướt" + (nw > 1 ? " " + nw : "") };
                            }
                            else
                            {
                                so++;
                                cur = new DnCircuit { Kind = "S", Code = "S" + so, Name = "Ổ cắm " + so };
                            }
                            pn.Circuits.Add(cur);
                        }
                        cur.Devs.Add(dv);
                    }
                }
            }

            // Mạch riêng cho thiết bị lớn (kèm thiết bị được nối với nó)
            foreach (DnDev cv in devs.Where(x => x.Dedicated
                && x.Code != "CT_BNL" && x.Code != "BNL").OrderBy(dist).ToList())
            {
                DnCircuit c0 = new DnCircuit { Kind = "R", Code = "R" + (++chk) };
                c0.Devs.Add(cv);
                DnDev cv2 = devs.FirstOrDefault(x => x.Key == cv.Link && x.Key != "");
                // Pulls in the linked device, e.g. the indoor unit an AC socket links to, so both
                // share the circuit.
                if (cv2 != null && !ReferenceEquals(cv2, cv))
                    c0.Devs.Add(cv2);
                c0.Name = (cv.Note == "ĐH" ? "Điều hòa " : cv.Note + " ")
                    + (cv.Room >= 0 ? f.Rooms[cv.Room].Name : "");
                pn.Circuits.Add(c0);
            }
            foreach (DnDev bn in devs.Where(x => x.Code == "BNL")
                .OrderBy(dist).ToList())
            {
                DnCircuit c0 = new DnCircuit { Kind = "R", Code = "R" + (++chk), Name = "Bình nóng lạnh " + (bn.Room >= 0 ? f.Rooms[bn.Room].Name : "") };
                DnDev ct = devs.FirstOrDefault(x => x.Code == "CT_BNL" && x.Link == bn.Key && bn.Key != "");
                if (ct != null)
                    c0.Devs.Add(ct);
                c0.Devs.Add(bn);
                pn.Circuits.Add(c0);
            }
            // Thiết bị còn lại: vào mạch ổ gần nhất, chưa có thì mở mạch ổ mới
            var used = new HashSet<DnDev>(pn.Circuits.SelectMany(c => c.Devs));
            foreach (DnDev d in devs.Where(x => !used.Contains(x) && x.Code != "TD" && x.Code != "TDT" && x.Code != "CTO" && x.Code != "DNG"))
            {
                DnCircuit c = pn.Circuits.Where(x => x.Kind == "S" || x.Kind == "W" || x.Kind == "R")
                    .OrderBy(x => x.Devs.Min(y => y.P.Dist(d.P))).FirstOrDefault();
                if (c == null)
                {
                    c = new DnCircuit { Kind = "S", Code = "S" + (++so), Name = "Ổ cắm " + so };
                    pn.Circuits.Add(c);
                }
                c.Devs.Add(d);
            }

            foreach (DnCircuit c in pn.Circuits)
                foreach (DnDev d in c.Devs)
                    d.Circuit = c.Code;

            NameSockets(pn);
            DnCalc.Panel(pn, o.SocketWire, 1);
        }

        /// <summary>Gộp nhóm ổ của phòng phụ (hành lang, thang, kho, ngoài trời, ngoài phòng)
        /// vào nhóm phòng chính gần nhất.</summary>
        static List<List<DnDev>> MergeMinor(DnFloor f, List<List<DnDev>> groups)
        {
            Func<List<DnDev>, bool> minor = g =>
            {
                int r = g[0].Room;
                if (r < 0)
                    return true; // ổ ngoài phòng
                string k = f.Rooms[r].Kind;
                return k == "HALL" || k == "THANG" || k == "KHO" || f.Rooms[r].Outdoor;
            };
            var keep = groups.Where(g => !minor(g)).ToList();
            if (keep.Count == 0)
                return groups;
            // Works on copies so the input groups are left as they were.
            var res = keep.Select(g => new List<DnDev>(g)).ToList();
            foreach (List<DnDev> g in groups.Where(minor))
            {
                List<DnDev> ni = null;
                double ndist = double.MaxValue;
                foreach (List<DnDev> k in res)
                {
                    // Nearness is the closest pair of sockets between two groups.
                    double d = k.Min(a => g.Min(b => a.P.Dist(b.P)));
                    if (d < ndist)
                        { ndist = d; ni = k; }
                }
                if (ni != null)
                    ni.AddRange(g);
                else
                    res.Add(new List<DnDev>(g));
            }
            return res;
        }

        /// <summary>Đặt tên mạch ổ theo phòng: "Ổ cắm PHÒNG A + PHÒNG B" khi mạch có 1-2 phòng;
        /// tên trùng thì đánh số thứ tự.</summary>
        public static void NameSockets(DnPanel pn)
        {
            foreach (DnCircuit c in pn.Circuits.Where(x => x.Kind == "S" || x.Kind == "W"))
            {
                var parts = c.Devs.Where(d => d.Grp == 'S' && !d.Dedicated && d.RoomName != "")
                    .GroupBy(d => d.RoomName).OrderByDescending(g => g.Count()).Select(g => g.Key).ToList();
                if (parts.Count >= 1 && parts.Count <= 2)
                    c.Name = "Ổ cắm " + string.Join(" + ", parts);
            }
            foreach (var g in pn.Circuits.Where(x => x.Kind == "S" || x.Kind == "W").GroupBy(x => x.Name).Where(g => g.Count() > 1))
            {
                int t = 0;
                foreach (DnCircuit c in g)
                    c.Name += " (" + ++t + ")";
            }
        }

        /// <summary>Ổ thuộc khu ướt: ổ kín nước, hoặc ở WC/bếp/phòng giặt/ngoài trời.</summary>
        static bool IsWet(DnFloor f, DnDev d)
        {
            if (d.Code == "OC_KN")
                return true;
            if (d.Room >= 0)
            {
                string k = f.Rooms[d.Room].Kind;
                return k == "WC" || k == "BEP" || k == "GIAT" || f.Rooms[d.Room].Outdoor;
            }
            return false;
        }

        #region Dây

        /// <summary>Dây từ thiết bị về tủ: đèn nối theo công tắc của nó, mạch khác nối lần lượt thiết bị
        /// gần nhất; đầu mạch gần tủ thì nối thẳng vào tủ, xa thì vẽ mũi tên ghi mã mạch hướng về tủ.</summary>
        public static List<DnWire> Wires(DnPanel pn, List<DnDev> devs, double S, bool acPlan = true)
        {
            var wires = new List<DnWire>();
            const double Riser = 4500; // nối thẳng tới tủ trong phạm vi này
            foreach (DnCircuit c in pn.Circuits)
            {
                bool dash = c.Kind != "L";
                int first = wires.Count;
                List<DnDev> route;
                if (c.Kind == "L")
                {
                    // Chiếu sáng: công tắc phụ nối về công tắc chính, đèn nối tiếp từ công tắc của nó,
                    // các công tắc chính nối về tủ
                    var keys = new HashSet<string>(c.Devs.Where(d => d.Grp == 'K' && d.Key != "").Select(d => d.Key));
                    // Slaves are switches linked to another switch key in the same circuit, such
                    // as bed-head switches. They get one wire to their master and no feed from the
                    // panel.
                    var slaves = c.Devs.Where(d => d.Grp == 'K' && d.Link != "" && keys.Contains(d.Link)).ToList();
                    var sws = c.Devs.Where(d => d.Grp == 'K' && !slaves.Contains(d)).ToList();
                    // Only master switches are chained back to the panel. Lights hang off their
                    // own switch.
                    route = Nearest(pn.P, sws);
                    foreach (DnDev sl in slaves)
                    {
                        DnDev hub = sws.FirstOrDefault(d => d.Key == sl.Link);
                        if (hub != null)
                            wires.Add(Seg(hub.P, sl.P, S, c.Code, false));
                    }
                    foreach (DnDev sw in sws)
                    {
                        List<DnDev> grp = c.Devs.Where(d => d.Grp == 'L' && d.Link == sw.Key).ToList();
                        List<DnDev> opt = Nearest(sw.P, grp);
                        DnPt cur = sw.P;
                        foreach (DnDev d in opt)
                        {
                            wires.Add(Seg(cur, d.P, S, c.Code, false));
                            cur = d.P;
                        }
                    }
                    foreach (DnDev d in c.Devs.Where(d => d.Grp == 'L' && !sws.Any(s => s.Key == d.Link)))
                    {
                        // đèn không có công tắc trong mạch: nối vào thiết bị gần nhất
                        DnDev src = c.Devs.Where(x => (x.Grp == 'L' || x.Grp == 'K') && !ReferenceEquals(x, d))
                            .OrderBy(x => x.P.Dist(d.P)).FirstOrDefault();
                        if (src != null)
                            wires.Add(Seg(src.P, d.P, S, c.Code, false));
                    }
                }
                else
                {
                    // dàn lạnh/dàn nóng không nằm trên tuyến: dàn lạnh nối riêng từ ổ của nó
                    route = Nearest(pn.P, c.Devs.Where(d => d.Code != "DH" && d.Code != "DNG").ToList());
                }
                if (route.Count == 0)
                    continue;
                for (int k = 1; k < route.Count; k++)
                    wires.Add(Seg(route[k - 1].P, route[k].P, S, c.Code, dash));
                if (c.Kind == "R")
                    foreach (DnDev a in c.Devs.Where(d => d.Code == "DH"))
                    {
                        DnDev u = c.Devs.FirstOrDefault(d => d.Code == "OC_R");
                        if (u != null)
                            wires.Add(Seg(u.P, a.P, S, c.Code, dash));
                    }
                DnDev last = route[0];
                // route[0] is the device nearest the panel, because Nearest starts from pn.P.
                // Within Riser it is wired straight to the panel and labelled 30% along the lead.
                if (last.P.Dist(pn.P) <= Riser)
                {
                    var lead = Seg(last.P, pn.P, S, c.Code, dash);
                    lead.Label = c.Code; lead.Arrow = false;
                    lead.LabelAt = lead.Pts[0] + (lead.Pts[1] - lead.Pts[0]) * 0.3;
                    wires.Add(lead);
                }
                else
                {
                    // mũi tên ngắn hướng về tủ, ghi mã mạch
                    DnPt z = (pn.P - last.P).Unit;
                    // The arrow runs from 1.8·S to 9·S out of the device toward the panel, and the
                    // label sits 1·S beyond that. With S=100 it spans 180 to 900.
                    DnPt corner = last.P + z * (9 * S);
                    var trunk = new DnWire { Circuit = c.Code, Dashed = dash, Arrow = true, Label = c.Code + " → " + pn.Code };
                    trunk.Pts.Add(last.P + z * (1.8 * S));
                    trunk.Pts.Add(corner);
                    trunk.Bulge.Add(0);
                    trunk.Bulge.Add(0);
                    trunk.LabelAt = corner + z * (1.0 * S);
                    trunk.LabelRot = z.Ang;
                    wires.Add(trunk);
                }
                // Also tags the lead or arrow, because they were added after first.
                string pl = PlanOf(c, acPlan);
                for (int k = first; k < wires.Count; k++)
                    wires[k].Plan = pl;
            }
            return wires;
        }

        /// <summary>Bản vẽ chứa thiết bị: "L" chiếu sáng, "A" điều hòa, "O" ổ cắm.</summary>
        public static string PlanOf(DnDev d, bool acPlan)
        {
            if (d.Plan != "")
                return d.Plan;
            // Same precedence as in Circuits: the CT_BNL exclusion applies only to group 'K'.
            if (d.Grp == 'L' || d.Grp == 'P' || d.Grp == 'K' && d.Code != "CT_BNL")
                return "L";
            if (acPlan && (d.Code == "DH" || d.Code == "DNG" || d.Code == "OC_R" && d.Note == "ĐH"))
                return "A";
            return "O";
        }

        /// <summary>Bản vẽ chứa dây của mạch: "L" chiếu sáng, "A" mạch điều hòa, "O" còn lại.</summary>
        public static string PlanOf(DnCircuit c, bool acPlan)
        {
            if (c.Kind == "L")
                return "L";
            if (acPlan && c.Kind == "R"
                && c.Devs.Any(d => d.Code == "DH" || d.Code == "OC_R" && d.Note == "ĐH"))
                return "A";
            return "O";
        }

        /// <summary>Dàn nóng cho từng dàn lạnh chưa có: dọc tường sân/ban công (≥1,5m²), tránh cửa đi;
        /// không có thì ngoài mép nhà phía dưới/trên, thẳng với dàn lạnh. Các dàn nóng cách nhau ≥950.</summary>
        public static void PlaceOutdoor(DnFloor f, List<DnDev> devs, Func<DnDev, DnDev> add)
        {
            if (f.Rooms.Count == 0)
                return;
            double x0 = f.Rooms.Min(r => r.X0);
            double y0 = f.Rooms.Min(r => r.Y0);
            double x1 = f.Rooms.Max(r => r.X1);
            double y1 = f.Rooms.Max(r => r.Y1);
            var taken = devs.Where(d => d.Code == "DNG").Select(d => d.P).ToList();
            foreach (DnDev dh in devs.Where(d => d.Code == "DH").ToList())
            {
                if (devs.Any(d => d.Code == "DNG" && d.Link == dh.Key && dh.Key != ""))
                    continue;
                var cands = new List<Tuple<DnPt, double, double, DnPt>>();
                foreach (DnRoom room in f.Rooms.Where(x => x.Outdoor && x.Area >= 1.5))
                    for (int e = 0; e < room.Poly.Count; e++)
                    {
                        double len = DnGeo.EdgeLen(room.Poly, e);
                        DnPt dir = DnGeo.EdgeDir(room.Poly, e);
                        DnPt inw = DnGeo.Inward(room.Poly, e);
                        for (double s = 450; s <= len - 450; s += 300)
                        {
                            DnPt p = room.Poly[e] + dir * s + inw * 350;
                            if (!room.Contains(p) || f.Doors.Any(d => !d.Window && d.Mid.Dist(p) < 750))
                                continue;
                            // The score is the Manhattan distance to the indoor unit minus 1500. A
                            // courtyard or balcony spot therefore beats the strip outside the
                            // house unless it is more than 1500 farther away.
                            cands.Add(Tuple.Create(p, inw.Ang - Math.PI / 2,
                                Math.Abs(p.X - dh.P.X) + Math.Abs(p.Y - dh.P.Y) - 1500, dir));
                        }
                    }
                // Clamps X to the house extents inset by 600, so the fallback unit outside the top
                // or bottom edge never goes past the side walls.
                double cx = Math.Max(x0 + 600, Math.Min(x1 - 600, dh.P.X));
                DnPt below = new DnPt(cx, y0 - 400);
                DnPt above = new DnPt(cx, y1 + 400);
                cands.Add(Tuple.Create(below, new DnPt(0, -1).Ang - Math.PI / 2,
                    Math.Abs(below.X - dh.P.X) + Math.Abs(below.Y - dh.P.Y), new DnPt(1, 0)));
                cands.Add(Tuple.Create(above, new DnPt(0, 1).Ang - Math.PI / 2,
                    Math.Abs(above.X - dh.P.X) + Math.Abs(above.Y - dh.P.Y), new DnPt(1, 0)));
                var best = cands.OrderBy(t => t.Item3).First();
                DnPt at = best.Item1;
                // trùng dàn nóng khác: dời xen kẽ hai bên, mỗi bước 950
                for (int k = 1; k <= 6 && taken.Any(t => t.Dist(at) < 950); k++)
                    at = best.Item1 + best.Item4 * (950 * ((k + 1) / 2) * (k % 2 == 1 ? 1 : -1));
                taken.Add(at);
                var unit = new DnDev
                {
                    Code = "DNG", P = at, Rot = best.Item2, Room = f.RoomAt(at),
                    Note = dh.Note.Replace("ĐH", "DN"), Link = dh.Key, Plan = dh.Plan, Auto = true,
                };
                unit.RoomName = unit.Room >= 0 ? f.Rooms[unit.Room].Name : "";
                add(unit);
            }
        }

        /// <summary>Ống đồng + ống nước ngưng từ dàn lạnh tới dàn nóng: đường chữ L, góc ưu tiên nằm trong nhà,
        /// cỡ ống theo công suất máy.</summary>
        public static List<DnWire> AcPipes(DnFloor f, List<DnDev> devs, double S)
        {
            var pipes = new List<DnWire>();
            Func<DnPt, int> inside = p => f.RoomAt(p) < 0 ? 0 : 1;
            foreach (DnDev dh in devs.Where(d => d.Code == "DH"))
            {
                DnDev unit = devs.FirstOrDefault(d => d.Code == "DNG" && d.Link == dh.Key && dh.Key != "");
                if (unit == null)
                    continue;
                // Starts 150 off the wall spot along rot + π/2, the inward side for units placed
                // by WallSpot.
                DnPt a = dh.P + DnPt.Dir(dh.Rot + Math.PI / 2) * 150;
                DnPt b = unit.P;
                DnPt c1 = new DnPt(b.X, a.Y);
                DnPt c2 = new DnPt(a.X, b.Y);
                // Prefers the elbow that lies inside the house. On a tie it runs horizontally from
                // the indoor unit first.
                DnPt corner = inside(c1) >= inside(c2) ? c1 : c2;
                var w = new DnWire { Circuit = "ONGDH", Plan = dh.Plan == "" ? "A" : dh.Plan, Layer = "DN-DH-ONG" };
                foreach (DnPt pt in new[] { a, corner, b })
                {
                    // Drops points within 5 of the previous one, so aligned units get a straight
                    // run. Coincident ends leave under 2 points and are skipped.
                    if (w.Pts.Count != 0 && w.Pts[w.Pts.Count - 1].Dist(pt) <= 5)
                        continue;
                    w.Pts.Add(pt);
                    w.Bulge.Add(0);
                }
                if (w.Pts.Count < 2)
                    continue;
                // Read from the note text. 9000 and 12000 units both get Ø6/Ø10.
                string cu = dh.Note.Contains("24000") ? "Ø6/Ø16" : dh.Note.Contains("18000") ? "Ø6/Ø12" : "Ø6/Ø10";
                w.Label = "Cu " + cu + " + ngưng Ø21";
                // ghi chú trên đoạn dài nhất
                int seg = 1;
                double max = 0;
                for (int k = 1; k < w.Pts.Count; k++)
                {
                    double len = w.Pts[k].Dist(w.Pts[k - 1]);
                    if (len > max)
                    {
                        max = len;
                        seg = k;
                    }
                }
                w.LabelAt = (w.Pts[seg - 1] + w.Pts[seg]) * 0.5;
                w.LabelRot = (w.Pts[seg] - w.Pts[seg - 1]).Ang;
                pipes.Add(w);
            }
            return pipes;
        }

        /// <summary>Đoạn dây cong giữa 2 thiết bị, cắt bớt hai đầu khỏi ký hiệu.</summary>
        static DnWire Seg(DnPt a, DnPt b, double S, string circuit, bool dash)
        {
            var w = new DnWire { Circuit = circuit, Dashed = dash };
            DnPt v = b - a;
            DnPt u = v.Unit;
            // The trim is at most 30% at each end, so p0 and p1 never cross. With S=100 the trim
            // is 180 unless the segment is shorter than 600.
            double gap = Math.Min(1.8 * S, v.Len * 0.3);
            DnPt p0 = a + u * gap;
            DnPt p1 = b - u * gap;
            // Bulge is AutoCAD's tan(θ/4) and is held between 0.06 and 0.3. With S=100 a 3000 span
            // gives 0.1, and anything up to 1000 gets 0.3. Max(1,…) avoids dividing by zero when
            // p0 equals p1.
            double bulge = Math.Max(0.06, Math.Min(0.3, 3 * S / Math.Max(1, (p1 - p0).Len)));
            w.Pts.Add(p0);
            w.Pts.Add(p1);
            // One bulge per vertex. The last vertex's bulge is 0.
            w.Bulge.Add(bulge);
            w.Bulge.Add(0);
            w.LabelAt = DnGeo.ArcMid(p0, p1, bulge);
            w.LabelRot = u.Ang;
            return w;
        }

        /// <summary>Thứ tự đi qua các thiết bị: bắt đầu từ from, mỗi bước tới thiết bị gần nhất còn lại.</summary>
        public static List<DnDev> Nearest(DnPt from, List<DnDev> pts)
        {
            var left = new List<DnDev>(pts);
            var res = new List<DnDev>();
            DnPt cur = from;
            while (left.Count > 0)
            {
                // Greedy nearest-neighbour. On ties OrderBy keeps list order, and the input list
                // is copied, not changed.
                DnDev next = left.OrderBy(p => p.P.Dist(cur)).First();
                res.Add(next);
                left.Remove(next);
                cur = next.P;
            }
            return res;
        }

        #endregion
    }
}
