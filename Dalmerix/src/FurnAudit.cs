/*
 * Audits one room's furniture layout and returns up to two report lines, one for errors and one
 * for warnings. Check first tests every item for staying inside the room, keeping out of the door
 * zones and not overlapping other items unless Allowed pairs them. It then measures free space in
 * front of and beside each item with Clear and applies thresholds chosen by the item's key. Clear
 * records what stopped it in the static Why, and it looks up that name in Names, which Check
 * rebuilds on every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvoLia
{
    using static Furnish;

    /// <summary>Kiểm bố trí nội thất. Lỗi = vật đặt không dùng được: ra ngoài
    /// phòng, lấn trước cửa đi, chồng nhau, bồn cầu chật bên/trước (330/450),
    /// lavabo sát tường/thiết bị bên hoặc trước chật (450), giường không có lối
    /// lên (cần một bên ≥ 450) hay cuối giường &lt; 500, tủ áo lối &lt; 550,
    /// tủ bếp/lạnh lối &lt; 700. Khu tắm không tính là vật cản.</summary>
    internal static class FurnAudit
    {
        /// <summary>
        /// Keys in this set are exempt from the door-zone test and are never counted as obstacles
        /// for other items.
        /// </summary>
        static readonly HashSet<string> Floor = new HashSet<string> { "KHUTAM" };
        /// <summary>
        /// Keys in this set may overlap anything and are never obstacles.
        /// </summary>
        static readonly HashSet<string> Upper = new HashSet<string> { "TUBEPTREN" };

        static bool Is(Pl p, params string[] keys) => keys.Contains(p.S.Key);

        // gia đình vật ghép/đi kèm: chồng nhau hợp lệ
        static bool Allowed(Pl a, Pl b) {
            if (Upper.Contains(a.S.Key) || Upper.Contains(b.S.Key)) return true;
            Func<Pl, Pl, bool> c = (x, y) =>
                (Is(x, "TV") && Is(y, "KETV", "VACHTV"))
                || (Is(x, "BEP", "CHAU_RUA") && Is(y, "TUBEP"))
                || (Is(x, "GHE_AN", "GHEAN") && Is(y, "BAN_AN", "BANAN"))
                || (Is(x, "GHE_HOC") && Is(y, "BANHOC"))
                || (Is(x, "VACHTAM", "VACHLUA") && Is(y, "KHUTAM"))
                || (Is(x, "SOFA_L", "SOFA_U") && Is(y, "BAN_TRA", "DON", "GHE_DON"));
            // The pair rule is tested both ways, so argument order does not matter; for example
            // (BANAN, GHEAN) passes through c(b, a).
            return c(a, b) || c(b, a);
        }

        /// <summary>
        /// Maps an item's Side code to the Strip direction of its front: 0→1, 1→2, 2→3, and 3 or
        /// any other value→0.
        /// </summary>
        static int Inward(int s) { switch (s) { case 2: return 3; case 1: return 2; case 0: return 1; default: return 0; } }

        /// <summary>Dải b trượt d (mm).</summary>
        static R2 Strip(R2 b, int d, double a0, double a1) {
            // Direction 0 extends past U1, 1 past V1, 2 before U0 and 3 before V0; the strip spans
            // the box's full width on the other axis and lies a0..a1 mm off that edge.
            switch (d) {
                case 0: return new R2(b.U1 + a0, b.V0, b.U1 + a1, b.V1);
                case 1: return new R2(b.U0, b.V1 + a0, b.U1, b.V1 + a1);
                case 2: return new R2(b.U0 - a1, b.V0, b.U0 - a0, b.V1);
                default: return new R2(b.U0, b.V0 - a1, b.U1, b.V0 - a0);
            }
        }

        /// <summary>Khoảng lùi được của b theo d (mm) tới khi gặp tường hay vật
        /// cản; Why ghi thứ chặn.</summary>
        static string Why = "";
        /// <summary>
        /// Returns the distance already cleared, always a multiple of 10. If the strip at 20..30 mm
        /// is the first one to leave the room or hit an obstacle, the result is 20. Why is
        /// overwritten on every call, so callers must copy it before calling Clear again.
        /// </summary>
        static double Clear(Room r, R2 b, int d, IEnumerable<R2> obst, double cap = 3000) {
            var o = obst.ToList();
            double n = 0;
            Why = "";
            while (n < cap) {
                var s = Strip(b, d, n, n + 10);
                if (!Inside(r, s)) { Why = "tường"; return n; }
                var x = o.FirstOrDefault(z => z.Hit(s, 0.5));
                if (x != null) {
                    Why = Names.TryGetValue(x, out string nm) ? nm : "món";
                    return n;
                }
                n += 10;
            }
            // Nothing was met within cap, so Why stays empty.
            return cap;
        }

        static string F(double v) { return Math.Round(v).ToString(CultureInfo.InvariantCulture); }

        static System.Collections.Generic.Dictionary<R2, string> Names
            = new System.Collections.Generic.Dictionary<R2, string>();
        /// <summary>Báo cáo dạng "LOI …" / "canh bao …"; rỗng = ổn.</summary>
        public static List<string> Check(Room r, Layout l, string kind) {
            var err = new List<string>();
            var warn = new List<string>();
            var its = l.Items.Where(p => p != null && p.S != null && p.Box != null).ToList();
            // The name table is rebuilt on each call so that blocker names come only from this
            // layout; when two items share the same key box, the later item's name wins.
            Names = new System.Collections.Generic.Dictionary<R2, string>();
            foreach (var p in its) Names[p.Box] = p.S.Key;
            var doors = DoorOnly(r);

            for (int i = 0; i < its.Count; i++) {
                var p = its[i];
                string k = p.S.Key;
                if (!Inside(r, p.Box)) err.Add(k + " ra ngoài phòng");
                if (!Floor.Contains(k) && !Upper.Contains(k) && doors.Any(z => z.Hit(p.Box, 5)))
                    err.Add(k + " lấn vùng trước cửa đi");
                // j starts after i, so each pair is checked once and each overlap is reported
                // once.
                for (int j = i + 1; j < its.Count; j++)
                    if (p.Box.Hit(its[j].Box, 5) && !Allowed(p, its[j]))
                        err.Add(k + " chồng " + its[j].S.Key);
            }

            foreach (var p in its) {
                string k = p.S.Key;
                int side = Inward(p.Side);
                // These are the two lateral directions of the front; for example, front direction
                // 1 gives 2 and 0.
                int la = (side + 1) % 4, lb = (side + 3) % 4;
                // Obstacles are the boxes of every other item, except floor or upper keys and
                // items Allowed alongside this one.
                var obst = its.Where(q => !ReferenceEquals(q, p)
                        && !Floor.Contains(q.S.Key) && !Upper.Contains(q.S.Key)
                        && !Allowed(p, q))
                    .Select(q => q.Box).ToList();
                double half = p.S.W / 2;
                double fr = Clear(r, p.Box, side, obst);
                string wf = Why;
                double lat = Clear(r, p.Box, la, obst, 1000);
                string wa = Why;
                double lab = Clear(r, p.Box, lb, obst, 1000);
                // At this point Why holds the blocker for lb. wa kept the blocker for la, and wl
                // takes the reason from whichever side is tighter.
                string wl = lat <= lab ? wa : Why;
                // This is the distance from the item's centre to the nearer side blocker. For W
                // 400 with gaps of 150 and 300, it is 200 + 150 = 350, which a BON_CAU passes
                // without error but warns about because it is below 380.
                double edge = half + Math.Min(lat, lab);

                if (k == "BON_CAU") {
                    if (edge < 329) err.Add("bồn cầu: tâm cách tường / thiết bị bên " + F(edge) + " < " + F(330) + " (" + wl + ")");
                    else if (edge < 380) warn.Add("bồn cầu: tâm cách bên " + F(edge) + " < " + F(381));
                    if (fr < 449) err.Add("bồn cầu: trống phía trước " + F(fr) + " < " + F(450));
                    else if (fr < 532) warn.Add("bồn cầu: trống trước " + F(fr) + " < " + F(533));
                } else if (k == "LAVABO") {
                    // For W 500 the limit is min(381, 300) − 1 = 299, so a side gap under 49 mm is
                    // an error; wider basins are held to 381.
                    if (edge < Math.Min(381, half + 50) - 1)
                        err.Add("lavabo: sát tường / thiết bị bên (" + F(edge - half) + " mm, " + wl + "; cạnh " + p.Side + " t " + F(p.T) + " hộp " + F(p.Box.U0 - r.U0) + "," + F(p.Box.V0 - r.V0) + ".." + F(p.Box.U1 - r.U0) + "," + F(p.Box.V1 - r.V0) + ")");
                    if (fr < 449) err.Add("lavabo: trống phía trước " + F(fr) + " < " + F(450));
                    else if (fr < 532) warn.Add("lavabo: trống trước " + F(fr) + " < " + F(533));
                } else if (k.StartsWith("GIUONG")) {
                    // Side access is measured again with the TAB boxes removed, so a bedside table
                    // does not block getting into bed.
                    double pa = Clear(r, p.Box, la, obst.Where(o => !its.Any(q => ReferenceEquals(q.Box, o) && Is(q, "TAB"))), 1000);
                    double pb = Clear(r, p.Box, lb, obst.Where(o => !its.Any(q => ReferenceEquals(q.Box, o) && Is(q, "TAB"))), 1000);
                    // At least one side must reach 450 mm; a bed of width 1500 or more also warns
                    // when its tighter side is under 400.
                    if (Math.Max(pa, pb) < 450) err.Add("giường: không có lối lên giường (hai bên " + F(pa) + " / " + F(pb) + ")");
                    else if (p.S.W >= 1500 && Math.Min(pa, pb) < 400) warn.Add("giường đôi: một bên chỉ " + F(Math.Min(pa, pb)));
                    if (fr < 500) err.Add("giường: cuối giường " + F(fr) + " < 500 (" + wf + ")");
                    else if (fr < 600) warn.Add("giường: cuối giường " + F(fr) + " < " + F(600));
                } else if (k == "TUAO") {
                    if (fr < 550) err.Add("tủ áo: trước tủ " + F(fr) + " < 550");
                    else if (fr < 600) warn.Add("tủ áo: trước tủ " + F(fr));
                } else if (k == "TUBEP" || k == "TU_LANH") {
                    if (k == "TUBEP") {
                        var b = p.Box;
                        double cu = b.Cu, cv = b.Cv;
                        // The probe is the middle third of the cabinet along its run: an even Side
                        // narrows it on U, an odd Side on V. For example, a run of 1800 gives 300
                        // on either side of the centre, so the front clearance is taken opposite
                        // the middle section.
                        double half550 = (b.U1 - b.U0) / 6, half600 = (b.V1 - b.V0) / 6;
                        var rot = (p.Side % 2 == 0)
                            ? new R2(cu - half550, b.V0, cu + half550, b.V1)
                            : new R2(b.U0, cv - half600, b.U1, cv + half600);
                        fr = Clear(r, rot, side, obst);
                        wf = Why;
                    }
                    if (fr < 700) err.Add((k == "TUBEP" ? "tủ bếp" : "tủ lạnh") + ": lối trước " + F(fr) + " < 700 (" + wf + ")");
                    else if (fr < 800) warn.Add((k == "TUBEP" ? "tủ bếp" : "tủ lạnh") + ": lối trước " + F(fr) + " < " + F(800));
                }
            }

            // A living room with any sofa but no TV stand or TV wall only triggers a warning.
            if (kind == "KHACH" && its.Any(p => p.S.Key.StartsWith("SOFA"))
                && !its.Any(p => Is(p, "KETV", "VACHTV")))
                warn.Add("phòng khách không có kệ TV");

            var rep = new List<string>();
            // Repeated messages are dropped, and an empty list means the layout has no findings.
            if (err.Count > 0) rep.Add("LOI " + string.Join("; ", err.Distinct()));
            if (warn.Count > 0) rep.Add("canh bao " + string.Join("; ", warn.Distinct()));
            return rep;
        }
    }
}
