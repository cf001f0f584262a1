/*
 * Checks a generated multi-floor plan against layout rules and turns the findings into a score.
 * Check walks the floors in order and hands CheckFloor each floor, the floor beneath it and the
 * matching level options. CheckFloor appends RuleHit records to one shared list, each carrying a
 * floor index, a code, a message and a hard/soft flag. The checks cover front placement, corridor
 * width and share, room sizes, required rooms, daylight, door targets, stair foot and head, and
 * WCs stacked over living rooms. Penalty then adds weights for some codes, using the hard flag for
 * several of them.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace TorvoLia
{
    public static class PlanRules
    {
        // ── Tra cứu ──
        static bool Wet(string k)
        {
            // Wet-room kinds; the stacking check below counts overlap with these as acceptable
            // under an upper-floor WC.
            return k == "WC" || k == "WCR" || k == "ANBEP" || k == "BEP" || k == "GIAT";
        }
        static bool Kit(string k)
        {
            // Kitchen and dining kinds; they drive the frontage rule, the WC-door rule and the
            // severity of a bad stair foot.
            return k == "ANBEP" || k == "BEP" || k == "AN";
        }

        // Ô chứa điểm (x, y); null nếu điểm nằm trong tường
        public static PgCell CellAt(PgFloor f, double x, double y)
        {
            // CÓ TƯỜNG là không lọt được — tránh trả về ô nằm đằng sau tường lân cận
            foreach (PgWall w in f.Walls)
            {
                // A point counts as inside a wall only when it is more than 1 unit in from every
                // edge, so points on or near a wall face fall through to the cell lookup.
                if (x > w.X0 + 1 && x < w.X1 - 1 && y > w.Y0 + 1 && y < w.Y1 - 1) return null;
            }
            // Uses net bounds widened by 1, so on a shared edge the first matching cell in list
            // order wins.
            return f.Cells.FirstOrDefault(c => x >= c.NX0 - 1 && x <= c.NX1 + 1 && y >= c.NY0 - 1 && y <= c.NY1 + 1);
        }

        // Có bức tường nào chắn giữa hai điểm không
        static bool WallBetween(PgFloor f, double x0, double y0, double x1, double y1)
        {
            // Samples about every 50 units with at least 4 steps, and skips both endpoints; a
            // 600-unit segment gives 12 steps and 11 interior samples, a 100-unit one gives 4
            // steps and samples at 25, 50 and 75.
            int steps = Math.Max(4, (int)(Math.Sqrt((x1 - x0) * (x1 - x0) + (y1 - y0) * (y1 - y0)) / 50));
            for (int i = 1; i < steps; i++)
            {
                double u = (double)i / steps, x = x0 + (x1 - x0) * u, y = y0 + (y1 - y0) * u;
                foreach (PgWall w in f.Walls)
                    if (x > w.X0 + 1 && x < w.X1 - 1 && y > w.Y0 + 1 && y < w.Y1 - 1) return true;
            }
            return false;
        }

        /// <summary>
        /// Distinct keeps a cell that appears both in the room group and among the touching
        /// exterior cells from being counted twice when areas are summed.
        /// </summary>
        static List<PgCell> Group(PgFloor f, PgCell c)
        {
            // Mọi ô nối với nhau KỂ CẢ ô hành lang chen ở giữa
            // (nếu không, WC nằm sau một mảnh hành lang tách rời sẽ bị kiểm như nằm trên đất liền)
            return PlanGen.RoomGroup(f, c)
                .Concat(f.Cells.Where(e => e.Ext && e.Kind == c.Kind && Touch(c, e)))
                .Distinct().ToList();
        }
        /// <summary>
        /// Circulation kinds; stair feet, stair heads and lift doors are accepted only when they
        /// open onto one of these.
        /// </summary>
        static readonly HashSet<string> Walk = new HashSet<string> { "HALL", "COR", "KHACH", "SHC", "XE", "GARA", "SAN", "STHUONG", "BAL", "PHOI", "SANSAU", "HIEN" };


        /// <summary>
        /// Two cells touch only when they share an edge more than 1 unit long, with the facing
        /// edges within 1 unit; a corner contact does not count. This uses the gross X0..Y1 bounds,
        /// not the net ones.
        /// </summary>
        static bool Touch(PgCell a, PgCell b)
        {
            bool sx = Math.Min(a.X1, b.X1) - Math.Max(a.X0, b.X0) > 1;
            bool sy = Math.Min(a.Y1, b.Y1) - Math.Max(a.Y0, b.Y0) > 1;
            return (sx && (Math.Abs(a.Y1 - b.Y0) < 1 || Math.Abs(b.Y1 - a.Y0) < 1))
                || (sy && (Math.Abs(a.X1 - b.X0) < 1 || Math.Abs(b.X1 - a.X0) < 1));
        }

        /// <summary>
        /// Overlap area converted from square millimetres to square metres; a 2000 by 1500 overlap
        /// gives 3.0.
        /// </summary>
        static double Overlap(PgCell a, PgCell b)
        {
            double ox = Math.Max(0, Math.Min(a.X1, b.X1) - Math.Max(a.X0, b.X0));
            double oz = Math.Max(0, Math.Min(a.Y1, b.Y1) - Math.Max(a.Y0, b.Y0));
            return ox * oz / 1e6;
        }

        // ── Kiểm tra ──
        public static List<RuleHit> Check(PgPlan p, PgOpt o) { return Check(p, o, true); }

        /// <summary>
        /// below is null for the first floor, and L is null for any floor beyond the configured
        /// levels, which turns off the required-room checks for that floor.
        /// </summary>
        public static List<RuleHit> Check(PgPlan p, PgOpt o, bool program)
        {
            var hits = new List<RuleHit>();
            for (int k = 0; k < p.Floors.Count; k++)
            {
                PgFloor f = p.Floors[k], below = k > 0 ? p.Floors[k - 1] : null;
                PgLevel L = k < o.Levels.Count ? o.Levels[k] : null;
                CheckFloor(f, k, below, L, o, program, hits);
            }
            return hits;
        }

        /// <summary>Kiểm tra một tầng, ghi các lỗi vào hits</summary>
        public static void CheckFloor(PgFloor f, int k, PgFloor below, PgLevel L, PgOpt o, bool program, List<RuleHit> hits)
        {
            // Wraps hit creation so every check records the floor index together with its code,
            // message and severity.
            Action<int, string, string, bool> add = (kk, code, msg, hard) =>
                hits.Add(new RuleHit { Floor = kk, Code = code, Msg = msg, Hard = hard });

            // On a floor whose level is flagged Tum, the corridor-share rule is skipped.
            bool tum = L != null && L.Tum;
            // Air cells are ignored; a floor with no other cells returns before any check,
            // including the stair checks.
            List<PgCell> C = f.Cells.Where(c => !c.Air).ToList();
            if (C.Count == 0) return;
            // The smallest Y0 marks the street edge; a kitchen is flagged when its Y0 lies within
            // 1 unit of it and the floor has a living room.
            double front = C.Min(c => c.Y0);

            // Mặt tiền: phòng khách / bếp phải ở trước
            if (f.Cells.Any(c => c.Kind == "KHACH"))
                foreach (PgCell b in f.Cells.Where(c => Kit(c.Kind) && !c.Ext && c.Y0 <= front + 1))
                    add(k, "BEP_MATTIEN", PlanGen.VnName(b.Kind) + " ở mặt tiền (phòng khách phải ở trước)", true);

            // Lối đi
            double hall = 0, rooms = C.Where(c => c.Kind != "THANG" && c.Kind != "TM").Sum(c => c.Area);
            // hall sums interior corridor area, while rooms covers every non-air cell except
            // stairs and lift, corridors included, so the ratio is corridor share of usable floor.
            foreach (PgCell c in f.Cells)
            {
                if (c.Kind != "HALL" && c.Kind != "COR") continue;
                if (c.Ext) continue;
                hall += c.Area;
                // Lối đi sát thang bộ / thang máy cho phép 2,0 m; còn lại 1,6 m
                double nr = Math.Min(c.NetW, c.NetD);
                // A corridor touching a lift or stair may be 2000 wide, otherwise 1600; an
                // 1800-wide corridor is flagged unless it touches one.
                bool att = f.Cells.Any(t => t.Kind == "TM" && Touch(c, t));
                bool att2 = f.Cells.Any(t => t.Kind == "THANG" && Touch(c, t));
                double top = (att || att2) ? 2000 : 1600;
                // Only corridors larger than 4 m² are judged, and the limit applies to the net
                // short side.
                if (nr > top && c.Area > 4)
                    add(k, "SANH_RONG", c.Name + " " + (c.NetW / 1000.0).ToString("0.0") + "x" + (c.NetD / 1000.0).ToString("0.0") + " m — lối đi rộng quá " + (top / 1000.0).ToString("0.0") + " m", true);
            }
            // Lối đi quá 20 % sàn. Mặt bằng thật ở mức 10–18 %.
            if (!tum && rooms > 0 && hall / rooms > 0.2) add(k, "LOIDI_NHIEU", "lối đi chiếm " + Math.Round(100 * hall / rooms) + " % sàn (mặt bằng thật 10–18 %)", hall / rooms > 0.25);

            // Area of the smallest bedroom group on the floor, or 0 when there are no bedrooms; a
            // WC bigger than this becomes a hard WC_TO.
            double pn = f.Cells.Where(c => c.Kind == "PN" && !c.Ext).Select(c => Group(f, c).Sum(g => g.Area)).DefaultIfEmpty(0).Min();

            // Areas are taken over the whole connected group, but the short side nr comes from the
            // cell's own net size.
            foreach (PgCell c in f.Cells.Where(c => !c.Ext && !c.Air))
            {
                double ar = Group(f, c).Sum(g => g.Area), nr = Math.Min(c.NetW, c.NetD);
                if (c.Kind == "WC" || c.Kind == "WCR")
                {
                    // Soft between 6 and 7.5 m² unless it beats the smallest bedroom; a 6.5 m² WC
                    // on a floor whose smallest bedroom is 6.0 m² is hard.
                    if (ar > 6) add(k, "WC_TO", c.Name + " " + ar.ToString("0.0") + " m² (WC thật 2,5–5 m²)", ar > 7.5 || (pn > 0 && ar > pn));
                    // WC gầm thang hoặc nhà hẹp: cho phép WC nhỏ hơn
                    bool noGara = c.Under || (o.W - 2 * o.To) < 3300;
                    // The short side must reach 740 under a stair or when W − 2·To is below 3300,
                    // else 1100. With W 4000 and To 200 the width is 3600, so a 1000-wide WC fails
                    // unless it is Under.
                    if (nr < (noGara ? 740 : 1100) || ar < (c.Under ? 1.1 : 1.8))
                        add(k, "WC_NHO", c.Name + " " + (c.NetW / 1000.0).ToString("0.0") + "x" + (c.NetD / 1000.0).ToString("0.0") + " m", true);
                }
                else if (c.Kind == "PN" || c.Kind == "KHACH" || c.Kind == "ANBEP" || c.Kind == "THO" || c.Kind == "SHC" || c.Kind == "AN" || c.Kind == "BEP")
                {
                    // Mỗi loại phòng có SÀN & CẠNH NGẮN tối thiểu riêng
                    double minW = c.Kind == "PN" ? 2400 : c.Kind == "THO" ? 1500 : c.Kind == "BEP" ? 1800 : 2200;
                    // The 1 unit of slack lets a room exactly at the minimum pass despite
                    // rounding; KHACH, ANBEP, SHC and AN fall to 2200.
                    if (nr < minW - 1) add(k, "PHONG_HEP", c.Name + " hẹp " + (nr / 1000.0).ToString("0.00") + " m", true);
                   // SHC, AN and BEP get no area minimum; a shortfall is hard only for bedrooms
                   // and living rooms.
                   double mn = c.Kind == "PN" ? 9 : c.Kind == "KHACH" ? 12 : c.Kind == "ANBEP" ? 8 : c.Kind == "THO" ? 4.5 : 0;
                    if (mn > 0 && ar < mn - 0.05) add(k, "PHONG_NHO", c.Name + " " + ar.ToString("0.0") + " m²", c.Kind == "PN" || c.Kind == "KHACH");
                    // Long over short side above 2.2 is flagged unless a touching exterior cell of
                    // the same kind extends the room.
                    double longS = Math.Max(c.NetW, c.NetD);
                    if (c.Kind == "PN" || c.Kind == "KHACH" || c.Kind == "THO")
                        if (longS / Math.Max(1, nr) > 2.2 && !f.Cells.Any(e => e.Ext && e.Kind == c.Kind && Touch(c, e)))
                            add(k, "PHONG_DAI", c.Name + " tỉ lệ cạnh " + (longS / nr).ToString("0.0") + " (≤ 2)", false);
                }
            }

            // ── Đủ chức năng (chỉ khi người dùng đã chọn mặt bằng chức năng) ──
            if (L != null)
            {
                // Required-room counts run only when a level is configured and the caller asked
                // for program checks.
                if (program)
                {
                int beds = f.Cells.Count(c => c.Kind == "PN" && !c.Ext);
                int wcs = f.Cells.Count(c => (c.Kind == "WC" || c.Kind == "WCR") && !c.Ext);
                if (beds < L.Beds) add(k, "THIEU_PN", "thiếu " + (L.Beds - beds) + " phòng ngủ", true);
                if (wcs < L.Wcs) add(k, "THIEU_WC", "thiếu " + (L.Wcs - wcs) + " WC", false);
                // The kitchen and worship tests accept exterior cells, while the bed and WC counts
                // above do not.
                if (L.Kitchen && !f.Cells.Any(c => (c.Kind == "ANBEP" || c.Kind == "BEP"))) add(k, "THIEU_BEP", "thiếu bếp", true);
                if (L.Worship && !f.Cells.Any(c => c.Kind == "THO")) add(k, "THIEU_THO", "thiếu phòng thờ", true);
                if (L.Living && !f.Cells.Any(c => c.Kind == "KHACH")) add(k, "THIEU_KHACH", "thiếu phòng khách", true);
                // Only named, interior worship rooms count toward the duplicate rule.
                if (f.Cells.Count(c => c.Kind == "THO" && !c.Ext && c.Name != "") > 1) add(k, "THO_TRUNG", "hai phòng thờ", true);
                }
            }

            // ── Ban công + cửa sổ ──
            foreach (PgCell c in f.Cells)
            {
                // Only interior living-type rooms need daylight.
                if (c.Ext || !(c.Kind == "PN" || c.Kind == "KHACH" || c.Kind == "ANBEP" || c.Kind == "SHC" || c.Kind == "THO")) continue;
                // For rooms other than bedrooms and worship rooms, cells open onto the group also
                // count, except air, WCs and stairs, so a living room can borrow light from a lit
                // neighbour.
                var grp = Group(f, c);
                if (c.Kind != "PN" && c.Kind != "THO")
                    grp.AddRange(f.Cells.Where(n => !grp.Contains(n) && !n.Air && n.Kind != "WC" && n.Kind != "WCR" && n.Kind != "THANG" && grp.Any(m => Touch(m, n))));
                // Windows, balcony doors, rear doors, the main door and CUON all count as light
                // sources when either side of the opening is in the group.
                if (!f.Opens.Any(q => (q.Kind == "SO" || q.Kind == "CUABC" || q.Kind == "CUASAU" || q.Kind == "CUACHINH" || q.Kind == "CUON") && (grp.Contains(q.CA) || grp.Contains(q.CB))))
                {
                    // A group touching a GT cell is also treated as lit.
                    bool bc = grp.Any(m => f.Cells.Any(n => n.Kind == "GT" && Touch(m, n)));
                    if (!bc) add(k, "KHONG_SANG", c.Name + " không có cửa sổ", c.Kind == "PN");
                }
            }
            // Cửa WC không mở vào bếp, phòng khách, phòng thờ
            foreach (PgOpen q in f.Opens)
                if (q.CB != null && q.CA != null && q.CB.Kind == "WC" && q.Kind != "SO" && q.Kind != "SOWC" && (Kit(q.CA.Kind) || q.CA.Kind == "KHACH" || q.CA.Kind == "THO"))
                    add(k, "CUA_WC", "cửa WC mở vào " + PlanGen.VnName(q.CA.Kind).ToLower(), q.CA.Kind == "THO");
            // Cửa thang máy chỉ mở ra lối đi, sảnh, xe, ban công
            foreach (PgOpen q in f.Opens.Where(q => q.Kind == "CUATM"))
            {
                // The cell on the far side of a lift door is CB when CA is the lift, otherwise CA.
                PgCell oth = q.CA != null && q.CA.Kind == "TM" ? q.CB : q.CA;
                if (oth != null && !Walk.Contains(oth.Kind)) add(k, "TM_MO", "cửa thang máy mở vào " + PlanGen.VnName(oth.Kind).ToLower(), true);
            }

            // ── Thang ──
            PgStair s = f.Stair;
            // The stair path comes from StairLines unless a walk polyline or stored start and end
            // points replace it.
            if (s != null)
            {
                var lines = new List<double[]>();
                PlanGen.StairLines(s, lines);
                // A walk polyline with at least two points overrides the drawn lines.
                if (s.Lines != null && s.Walk != null && s.Walk.Count >= 2)
                    lines = s.Walk.Select(z => new double[] { z[0], z[1] }).ToList();
                else if (s.Lines != null && !double.IsNaN(s.SX))
                {
                    // Lùi 100 vào trong từ cạnh buồng thang gần nhất
                    Func<double, double, double[]> Near = (x, y) => {
                        // Distances to the left, right, near and far edges of the stair box; the
                        // smallest picks the edge to step away from, with ties going to the
                        // earliest. For box 0..1000 by 0..3000 and start (50, 1500), bd is {50,
                        // 950, 1500, 1500}, so the point becomes (150, 1500).
                        double[] bd = { x - s.X0, s.X1 - x, y - s.Y0, s.Y1 - y };
                        int wh = 0;
                        for (int wi = 1; wi < 4; wi++) if (bd[wi] < bd[wh]) wh = wi;
                        switch (wh)
                        {
                            case 0: return new double[] { x + 100, y };
                            case 1: return new double[] { x - 100, y };
                            case 2: return new double[] { x, y + 100 };
                            default: return new double[] { x, y - 100 };
                        }
                    };
                    lines = new List<double[]>();
                    lines.Add(new double[] { s.SX, s.SY });
                    lines.Add(Near(s.SX, s.SY));
                    lines.Add(Near(s.EX, s.EY));
                    lines.Add(new double[] { s.EX, s.EY });
                }
                // With fewer than two path points no direction exists, so foot and head are not
                // checked.
                if (lines.Count >= 2)
                {
                    // pt is the first step and dir the next path point; the foot is probed on the
                    // side opposite dir, and the head likewise from last away from prev.
                    var pt = lines[0]; var dir = lines[1];
                    var last = lines[lines.Count - 1]; var prev = lines[lines.Count - 2];
                    // Steps d units from p directly away from towards. It returns null when the
                    // two points coincide, when a wall lies in between, or when the point is in a
                    // wall; pt (0,0), dir (0,1000), d 600 probes (0,-600).
                    Func<double[], double[], double, PgCell> Probe = (p, towards, d) =>
                    {
                        double dx = towards[0] - p[0], dz = towards[1] - p[1], len = Math.Sqrt(dx * dx + dz * dz);
                        if (len < 1) return null;
                        double x = p[0] - dx / len * d, y = p[1] - dz / len * d;
                        if (WallBetween(f, p[0], p[1], x, y)) return null;   // có tường chắn thì coi như không có lối
                        return CellAt(f, x, y);
                    };

                    // Chân thang
                    if (!s.Top)
                    {
                        // Probes 600 beyond the foot of the flight.
                        PgCell st = Probe(pt, dir, 600);
                        if (st == null || (st.Kind != "THANG" && !Walk.Contains(st.Kind) && st.Kind != "AN"))
                        {
                            // Chân thang SÁT tường là vẫn bước lên được — mép ngoài còn chỗ.
                            // Chỉ còn là "chỗ sát tường" khi cả hai phía đều không có chỗ bước.
                            if (s.Kind == 0 || s.Kind == 1)
                            {
                                // For stair kinds 0 and 1 a failed straight probe gets a second
                                // try at two points to the sides, perpendicular to the flight.
                                double vx = dir[0] - pt[0], vy = dir[1] - pt[1], len = Math.Sqrt(vx * vx + vy * vy);
                                // Offset is half the flight plus 450, so a 900 flight tries points
                                // 900 to each side; the first acceptable one wins.
                                double off = s.Flight / 2 + 450;
                                if (len > 1) foreach (int side in new int[] { 1, -1 })
                                {
                                    double bx = pt[0] - vy / len * off * side, by = pt[1] + vx / len * off * side;
                                    PgCell alt = WallBetween(f, pt[0], pt[1], bx, by) ? null : CellAt(f, bx, by);
                                    if (alt != null && (alt.Kind == "THANG" || Walk.Contains(alt.Kind) || alt.Kind == "AN")) { st = alt; break; }
                                }
                            }
                        }
                        // No reachable cell is always hard; a wrong target is hard only for
                        // kitchens, WCs and bedrooms.
                        if (st == null) add(k, "CHAN_THANG", "chân thang sát tường (không có chỗ bước lên)", true);
                        else if (st.Kind != "THANG" && !Walk.Contains(st.Kind) && st.Kind != "AN") add(k, "CHAN_THANG", "chân thang mở ra " + PlanGen.VnName(st.Kind).ToLower(), Kit(st.Kind) || st.Kind == "WC" || st.Kind == "WCR" || st.Kind == "PN");

                        // Cửa chính hướng thẳng thang: bậc 1 ở ngay trước mặt là LÀ CỬA NHÀ
                        if (s.Bottom)
                        {
                            // Only the first main door or CUON opening on the floor is tested.
                            PgOpen fr = f.Opens.FirstOrDefault(q => q.Kind == "CUACHINH" || q.Kind == "CUON");
                            if (fr != null)
                            {
                                // Unit vector pointing out of the foot; dot is how far ahead the
                                // door lies, cross its sideways offset.
                                double nx = pt[0] - dir[0], ny = pt[1] - dir[1], len = Math.Sqrt(nx * nx + ny * ny);
                                nx /= len; ny /= len;
                                double rx = fr.X - pt[0], ry = fr.Y - pt[1];
                                double dot = rx * nx + ry * ny, cross = Math.Abs(-rx * ny + ry * nx);
                                // The door must be ahead, within half the flight plus half its
                                // width sideways (950 for a 1000 flight and a 900 door), and
                                // reachable to 150 short of the door without a wall.
                                if (dot > 0 && cross < s.Flight / 2 + fr.Width / 2 && !WallBetween(f, pt[0], pt[1], fr.X - nx * 150, fr.Y - ny * 150))
                                    add(k, "THANG_CUACHINH", "bậc 1 nhìn thẳng cửa chính (" + Math.Round(dot / 1000, 1) + " m)", false);
                            }
                        }
                    }

                    // Đỉnh thang
                    if (!s.Bottom)
                    {
                        // The head is probed at 600 and 900; unlike the foot, dining areas are not
                        // accepted here.
                        PgCell en = Probe(last, prev, 600);
                        PgCell en2 = Probe(last, prev, 900);
                        // A wall or non-circulation cell is hard; a missing 900 probe with Arrive
                        // below 600 is only soft.
                        if (en == null) add(k, "DAU_THANG", "đầu thang lên tới sát tường", true);
                        else if (en.Kind != "THANG" && !Walk.Contains(en.Kind)) add(k, "DAU_THANG", "đầu thang lên tới " + PlanGen.VnName(en.Kind).ToLower(), true);
                        else if (en2 == null && s.Arrive < 600) add(k, "DAU_THANG", "chỗ lên tới < 0,9 m", false);
                    }
                }
            }

            // ── Xung đột thực tế: WC nằm trên phòng ở tầng dưới ──
            if (below != null)
            {
                // Each interior WC is compared with the floor below using gross overlap areas.
                foreach (PgCell c in f.Cells.Where(c => (c.Kind == "WC" || c.Kind == "WCR") && !c.Ext))
                {
                    // Wet rooms, stairs, KHO and air below all count as acceptable support.
                    double wet = below.Cells.Where(x => Wet(x.Kind) || x.Kind == "THANG" || x.Kind == "KHO" || x.Air).Sum(x => Overlap(c, x));
                    double room = below.Cells.Where(x => x.Kind == "PN" || x.Kind == "KHACH" || x.Kind == "THO").Sum(x => Overlap(c, x));
                    // A 4 m² WC over 2.5 m² of bedroom and 0.5 m² of wet space is flagged, since
                    // 2.5 > 2.0 and 0.5 < 1.2; the message names rooms overlapping by more than
                    // 0.3 m².
                    if (room > 0.5 * c.Area && wet < 0.3 * c.Area)
                        add(k, "WC_KHONG_CHONG", c.Name + " nằm trên " + string.Join(", ", below.Cells
                            .Where(x => (x.Kind == "PN" || x.Kind == "KHACH" || x.Kind == "THO") && Overlap(c, x) > 0.3)
                            .Select(x => PlanGen.VnName(x.Kind)).Distinct().ToArray()) + " tầng dưới", false);
                }
            }
        }

        // ── Chấm điểm ──
        public static double Penalty(IEnumerable<RuleHit> hits, PgOpt o)
        {
            // Sums fixed weights per hit; codes missing from the switch, such as THIEU_PN,
            // PHONG_HEP or KHONG_SANG, are reported but add nothing.
            double p = 0;
            foreach (RuleHit h in hits)
                switch (h.Code)
                {
                    case "BEP_MATTIEN": p += 150; break;
                    case "SANH_RONG": p += 60; break;
                    // Corridor share, WC size and stair hits weigh more when hard.
                    case "LOIDI_NHIEU": p += h.Hard ? 40 : 10; break;
                    case "WC_TO": p += h.Hard ? 60 : 15; break;
                    case "WC_NHO": p += 60; break;
                    case "CHAN_THANG": case "DAU_THANG": p += h.Hard ? 120 : 15; break;
                    // The door-facing-stair hit counts only when the Feng option is on.
                    case "THANG_CUACHINH": p += o.Feng ? 8 : 0; break;
                    case "TM_MO": p += 120; break;
                    case "THO_TRUNG": p += 80; break;
                    case "WC_KHONG_CHONG": p += 4; break;
                }
            // Lower is better; an empty hit list scores 0.
            return p;
        }
    }
}
