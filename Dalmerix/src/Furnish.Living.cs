/*
 * Builds candidate living-room furniture layouts for one room and returns a varied, score-ranked
 * subset. For each allowed sofa, each of the four walls and each sofa position in a free band, it
 * places items in a fixed order: coffee table, TV stand on the opposite wall, corner tables, a
 * side-wall console, a console behind a pulled-out sofa, then armchairs or poufs. Each item is
 * accepted only if Ok clears it against door zones and the obstacles already in pls. The score
 * builds up as each item is placed. Each position yields a base layout plus up to two variants,
 * tagged "wall|sofa|variant", which Diverse then thins to the cap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace TorvoLia
{
    public static partial class Furnish
    {
        /// <summary>
        /// Sinh các phương án bố trí phòng khách: sofa, bàn trà, kệ TV, bàn góc, console,
        /// ghế đơn hoặc đôn; chấm điểm từng phương án rồi chọn lọc cho đa dạng.
        /// Opts.Sofa / Opts.Table / Opts.Arm &gt; 0 là chỉ số trong thư viện.
        /// </summary>
        public static List<Layout> Living(Database db, Room r, Opts o)
        {
            // Every candidate goes here; the TV filter and Diverse thin it only after all loops
            // finish.
            var outLs = new List<Layout>();
            var dz = DoorZones(r);
            double sqm = AreaM2(r);

            var sofas = SofaList(db);
            if (sofas.Count == 0) return outLs;
            var chosen = o.Sofa > 0
                ? new List<Spec> { sofas[(o.Sofa - 1) % sofas.Count] }
                : sofas.Where(x => SofaKind(x) == 'I' || (SofaKind(x) == 'L' && sqm >= 16)
                    || (SofaKind(x) == 'U' && sqm >= 24)).ToList();

            var tables = LibSpecs(db, "BAN_TRA");
            // A fixed table uses the same wrap; an empty table library leaves tbls empty, so every
            // layout takes the missing-table penalty.
            if (o.Table > 0 && tables.Count > 0) tables = new List<Spec> { tables[(o.Table - 1) % tables.Count] };
            // o.Arm = 1 turns armchairs off, 0 keeps the whole library, and 2 or more picks index
            // o.Arm - 2 with wrap.
            var arms0 = o.Arm == 1 ? new List<Spec>() : LibSpecs(db, "GHE_DON");
            if (o.Arm >= 2 && arms0.Count > 0) arms0 = new List<Spec> { arms0[(o.Arm - 2) % arms0.Count] };
            var pares = LibSpecs(db, "DON");
            // Only the first corner-table spec is used, and nCorner later counts it by reference.
            Spec sideTbl = LibSpecs(db, "BAN_GOC").FirstOrDefault();
            // console sau lưng sofa: họ CONSOLE; console tường: tủ TU_TB + CONSOLE
            var consoles = LibSpecs(db, "CONSOLE");
            var cons = LibSpecs(db, "TU_TB").Concat(consoles).ToList();
            // Two fixed-size TV stands, 1800 and 1400 wide, tried after any larger stand built per
            // wall.
            var ketvs = new[] { Param(db, "KETV", 1800, 450), Param(db, "KETV", 1400, 450) };

            for (int k = 0; k < chosen.Count; k++)
            {
                var sofa = chosen[k];
                char kind = SofaKind(sofa);
                // For L and U sofas D is the overall depth, so the seat depth comes from the
                // "CHIEU SAU" property, default 900.
                double depth = kind == 'I' ? sofa.D : PropNum(sofa, "CHIEU SAU", 900);
                // Span is the straight stretch in front of the seat: an L loses one arm and a U
                // loses two; an L with W 2800 and depth 900 gives 1900.
                double span = kind == 'L' ? sofa.W - depth : kind == 'I' ? sofa.W : sofa.W - 2 * depth;
                // An armchair of the same family is preferred, else one is picked by rotating
                // through the list with k; U sofas get none.
                Spec arm = kind != 'U' && arms0.Count > 0
                    ? arms0.FirstOrDefault(a => Family(a.Name) == Family(sofa.Name)) ?? arms0[k % arms0.Count] : null;
                // bàn trà: vừa trước sofa, gần nửa bề sofa nhất
                var tbls = tables.Where(x => x.W <= span - 500 || tables.Count == 1)
                    .OrderBy(x => Math.Abs(x.W - span * .5)).ToList();
                // Moves one of the top three to the front by k, so successive sofas try different
                // tables first; skipped when the user fixed the table.
                if (tbls.Count > 1 && o.Table == 0) { int h = k % Math.Min(3, tbls.Count); var t = tbls[h]; tbls.RemoveAt(h); tbls.Insert(0, t); }

                for (int wi = 0; wi < 4; wi++)
                {
                    double across = r.Across(wi);
                    // The room depth from this wall must hold the seat plus two 400 strips and
                    // DoorClear, or the wall is skipped.
                    if (depth + 400 + 400 + DoorClear > across) continue;
                    // L and U sofas also need their full depth plus a 700 walkway.
                    if (kind != 'I' && sofa.D + 700 > across) continue;

                    // Ideal sofa length is 65% of the wall, clamped to 1600..3000 (3600 from 30
                    // m²); a 4000 wall gives 2600.
                    double sofaLen = Math.Max(1600, Math.Min(sqm >= 30 ? 3600 : 3000, r.Len(wi) * .65));
                    double raw = 0;     // 0 = tựa tường
                    // raw stays 0 (sofa against the wall) unless a TV is wanted, the room is at
                    // least 25 m² and more than 3800 remains beyond seat and stand.
                    if (o.Tv && sqm >= 25 && across - depth - 450 > 3800)
                    {   // chừa 3000 cho sofa + đường đi, kéo sofa ra giữa phòng
                        // Leaves 3000 plus a 450 stand in front; e.g. across 6000, depth 900 gives
                        // 1650, then floored to a multiple of RG.
                        double need = Math.Floor((across - 450 - 3000 - depth) / RG) * RG;
                        // The pull-out is used only if it is at least 900 and the whole sofa,
                        // DoorClear and stand still fit.
                        if (need >= 900 && need + sofa.D + DoorClear + 450 <= across) raw = need;
                    }

                    // chọn chỗ: giữa từng khe trống và giữa tường
                    foreach (double[] seg in FreeBand(r, wi, sofa.D, false, RG))
                    {
                        // A band must exceed the sofa width by 100.
                        if (seg[1] - seg[0] < sofa.W + 100) continue;
                        // Distinct drops the wall centre when it equals the band centre, avoiding
                        // a duplicate layout.
                        foreach (double t in new[] { (seg[0] + seg[1]) / 2,     // giữa khe
                                                      r.Len(wi) / 2.0 }.Distinct())    // giữa tường
                        {
                        // The sofa must lie within the band, with 1 of tolerance at each end.
                        if (t - sofa.W / 2 < seg[0] - 1 || t + sofa.W / 2 > seg[1] + 1) continue;

                        // ---- 1) SOFA ----
                        var main = Place(r, sofa, wi, t, raw);
                        // The sofa is checked against door zones only, since nothing else is
                        // placed yet.
                        if (!Ok(r, main, new Pl[0], dz)) continue;
                        var pls = new List<Pl>();
                        // locked holds the items output in the layout, while pls holds collision
                        // boxes; for L and U the obstacles are the branch rectangles, not the
                        // single placed block.
                        if (kind == 'I') pls.Add(main);
                        else
                        {
                            // khối chữ L/U: footprint gồm cả nhánh
                            pls.Add(new Pl { S = sofa, Side = wi, T = t,
                                Box = WallRect(r, wi, t, sofa.W, raw, depth) });    // nhánh thanh
                            // The upright branch sits at the left end of the bar, its centre half
                            // a depth in from the sofa edge.
                            pls.Add(new Pl { S = sofa, Side = wi, T = t,
                                Box = WallRect(r, wi, t - sofa.W / 2 + depth / 2, depth, raw, sofa.D) }); // nhánh đứng
                            // A U sofa adds the mirror branch at the right end.
                            if (kind == 'U') pls.Add(new Pl { S = sofa, Side = wi, T = t,
                                Box = WallRect(r, wi, t + sofa.W / 2 - depth / 2, depth, raw, sofa.D) });
                        }
                        var locked = new List<Pl> { main };

                        // ---- 2) BÀN TRÀ trước sofa, cách 450–350 ----
                        double score = 100 - Math.Abs(sofa.W - sofaLen) / 400.0 - k * .05;
                        if (sqm < 14) score += sofa.W <= 2000 ? 3 : -3;          // phòng nhỏ: sofa nhỏ
                        if (sqm < 14 && Ids.Plain(sofa.Name).ToUpperInvariant().Contains("GIUONG")) score += 1;
                        if (kind == 'L') score += sqm >= 20 ? 4 : 1;
                        if (kind == 'U') score += sqm >= 30 ? 6 : 2;
                        // A sofa facing a door loses 4.
                        if (DoorFacing(r, main.Box, wi)) score -= 4;
                        // For an L the free stretch starts one depth in, so the table centre
                        // shifts by half a depth.
                        double dx = kind == 'L' ? t + depth / 2 : t;
                        Pl table = null;
                        foreach (var tb in tbls)
                        {
                            // Skips a table whose depth, with the 400 strip, DoorClear and a 450
                            // stand when TV is on, cannot fit.
                            if (raw + depth + 400 + tb.D + DoorClear + (o.Tv ? 450 : 0) > across) continue;
                            // Gaps are tried from 450 down to 350, and the first table and gap
                            // that pass are kept.
                            foreach (double g in new double[] { 450, 400, 350 })
                            {
                                var pl = Place(r, tb, wi, dx, raw + depth + g);
                                if (Ok(r, pl, pls, dz)) { table = pl; break; }
                            }
                            if (table != null) break;
                        }
                        // A layout without a coffee table is kept but loses 25.
                        if (table != null) { locked.Add(table); pls.Add(table); }
                        else score -= 25;

                        // ---- 3) KỆ TV / VÁCH TV ở tường đối diện sofa ----
                        Pl standA = null;
                        // A provisional distance assuming a 450-deep stand; it is recomputed from
                        // the real stand depth once one is placed.
                        double wall = across - raw - depth - 450;      // khoảng từ sofa tới tường TV
                        int oi = (wi + 2) % 4;                          // cạnh đối diện sofa
                        // The table centre mirrored onto the opposite side, so the stand is tried
                        // facing the table.
                        double accA = r.Len(oi) - dx;
                        if (o.Tv)
                        {
                            var kc = new List<Spec>();
                            // TV wall length is the wall minus 800, floored to 100 and capped at
                            // 4200; a 3950 wall gives 3100.
                            if (sqm >= 22 && r.Len(oi) >= 3400)     // vách TV dài theo tường, chừa 800
                                kc.Add(Param(db, "VACHTV", Math.Min(4200, Math.Floor((r.Len(oi) - 800) / 100) * 100), 450));
                            if (r.Len(oi) >= 4200) kc.Add(Param(db, "KETV", 2400, 450));
                            kc.AddRange(ketvs);
                            foreach (var s0 in kc)
                            {
                                // Shifts along the wall are tried in this order, and the first
                                // passing one is taken.
                                foreach (double sh in new[] { 0, 300, -300, DoorClear, -600 })
                                {
                                    var pl = Place(r, s0, oi, accA + sh, 0);
                                    if (Ok(r, pl, pls, dz)) { standA = pl; break; }
                                }
                                if (standA != null) break;
                            }
                            if (standA != null)
                            {
                                locked.Add(standA); pls.Add(standA);
                                // Loses 1 per 150 mm the stand is off the table line, and 3 more
                                // for stands narrower than 1800.
                                score -= Math.Abs(standA.T - accA) / 150.0 + (standA.S.W < 1800 ? 3 : 0);
                                accA = standA.T;
                                if (standA.S.Key == "VACHTV") score += 3;
                                // TV đặt trên kệ
                                var tv = LibSpecs(db, "TV");
                                // Takes the first TV in library order no wider than the stand less
                                // 100, capped at 1900.
                                var tvP = tv.FirstOrDefault(x => x.W <= Math.Min(standA.S.W - 100, 1900));
                                // The TV is centred in the stand's depth and added to the output
                                // only, not to the obstacles.
                                if (tvP != null) locked.Add(Place(r, tvP, oi, accA, Math.Max(0, (standA.S.D - tvP.D) / 2)));
                                // A seat-to-stand distance of 2000..3500 earns 10, and under 1800
                                // loses 10.
                                wall = across - raw - depth - standA.S.D;
                                if (wall >= 2000 && wall <= 3500) score += 10;
                                else if (wall < 1800) score -= 10;
                                if (WinOn(r, oi, accA - standA.S.W / 2, accA + standA.S.W / 2)) score -= 8;
                                if (table != null)      // lối đi giữa bàn trà và kệ TV
                                {
                                    // The clear space between the table's far edge and the stand;
                                    // 900 or more earns 3, less than DoorClear loses 6.
                                    double gap = across - table.Off - table.S.D - standA.S.D;
                                    if (gap >= 900) score += 3; else if (gap < DoorClear) score -= 6;
                                }
                                // For L and U, the branch ends must also leave DoorClear before
                                // the stand.
                                if (kind != 'I' && across - raw - sofa.D - standA.S.D < DoorClear) score -= 6;
                            }
                            else score -= 15;
                        }

                        // A sofa within 100 of the wall centre earns 5.
                        if (Math.Abs(t - r.Len(wi) / 2.0) < 100) score += 5;    // sofa giữa tường
                        // ---- 4) BÀN GÓC hai đầu sofa ----
                        if (sideTbl != null && sqm >= 10)
                            foreach (int sgn in kind == 'L' ? new[] { 1 } : kind == 'I' ? new[] { 1, -1 } : new int[0])
                            {
                                var bpl = Place(r, sideTbl, wi, t + sgn * (sofa.W / 2 + 30 + sideTbl.W / 2),
                                    raw);
                                if (Ok(r, bpl, pls, dz)) { locked.Add(bpl); pls.Add(bpl); score += 1; }
                            }

                        // ---- 5) CONSOLE TƯỜNG ở hai tường bên, chừa 700 phía trước ----
                        Pl wc = null;
                        // Wall consoles are tried only in rooms of 20 m² or more.
                        if (sqm >= 20 && cons.Count > 0)
                        {
                            foreach (var cs in cons)
                            {
                                // Only the two side walls are tried, and the loop stops once a
                                // console fits.
                                for (int s = 0; s < 4 && wc == null; s++)
                                {
                                    if (s == wi || s == oi) continue;
                                    foreach (double[] band in FreeBand(r, s, cs.D, true, RG))
                                    {
                                        if (band[1] - band[0] < cs.W + 200) continue;
                                        double mid = (band[0] + band[1]) / 2;
                                        var pl = Place(r, cs, s, mid, 0);
                                        // A 700-deep strip in front of the console must lie inside
                                        // the room and clear every obstacle.
                                        var front = WallRect(r, s, mid, cs.W, cs.D, 700);
                                        if (Ok(r, pl, pls, dz) && Inside(r, front) && !pls.Any(x => x.Box.Hit(front, 1)))
                                        { wc = pl; break; }
                                    }
                                }
                                if (wc != null) break;
                            }
                        }
                        if (wc != null) { locked.Add(wc); pls.Add(wc); score += 2; }

                        // ---- 6) CONSOLE sau lưng sofa khi sofa ra giữa phòng ----
                        Pl back = null;
                        if (raw > 0)
                        {
                            foreach (var ch in consoles.Where(x => x.W <= span))
                            {
                                // A back console needs at least 700 between it and the wall and
                                // sits 20 behind the sofa.
                                if (raw - ch.D - 20 < 700) continue;
                                var pl = Place(r, ch, wi, dx, raw - ch.D - 20);
                                if (Ok(r, pl, pls, dz)) { back = pl; locked.Add(pl); pls.Add(pl); score += 1; break; }
                            }
                        }

                        // Counts only the first corner-table spec, matched by reference.
                        int nCorner = locked.Count(x => ReferenceEquals(x.S, sideTbl));
                        string desc = "sofa " + sofa.Name + " dài " + Mm(sofa.W)
                            + (raw > 0 ? " giữa phòng, lưng cách tường " + SideName(wi) + " " + Mm(raw) : " tựa tường " + SideName(wi))
                            + (back != null ? " (bàn console sau lưng)" : "")
                            + (table != null ? ", bàn trà " + table.S.Name : ", không đủ chỗ bàn trà")
                            + (nCorner > 0 ? ", " + nCorner + " bàn góc" : "")
                            + (wc != null ? ", " + wc.S.Name + " tường " + SideName(wc.Side) : "");
                        // The distance shown is the recomputed seat-to-stand value when a stand
                        // was placed.
                        string tvDesc = standA == null
                            ? (o.Tv ? ", không đủ chỗ kệ TV" : "")
                            : (standA.S.Key == "VACHTV" ? ", vách tivi " + Mm(standA.S.W) : ", kệ TV") + " tường " + SideName(oi)
                                + " (cách sofa " + (wall / 1000).ToString("0.0", CultureInfo.InvariantCulture) + " m)";

                        // ---- 7) GHẾ ĐƠN hai bên bàn trà, quay vào trong ----
                        var arms = new List<Pl>();
                        if (arm != null && table != null)
                        {
                            foreach (int sgn in new[] { 1, -1 })
                            {
                                // Each chair sits 350 beyond the table edge, with its box turned
                                // so its width runs outward and it faces the table.
                                double cu = dx + sgn * (table.S.W / 2 + 350 + arm.D / 2);
                                double off = table.Off + table.S.D / 2 - arm.W / 2;
                                var ap = new Pl { S = arm, Side = sgn > 0 ? (wi + 1) % 4 : (wi + 3) % 4, T = cu, Off = 1e6,
                                    Box = WallRect(r, wi, cu, arm.D, off, arm.W) };
                                // The chair box grown by 150 must stay inside the room and clear
                                // both the obstacles and the other chair.
                                var keep = Grow(ap.Box, ap.Side, 150);
                                if (Ok(r, ap, pls.Concat(arms), dz) && Inside(r, keep) && !pls.Concat(arms).Any(x => x.Box.Hit(keep, 1)))
                                    arms.Add(ap);
                            }
                        }

                        // ---- 8) ĐÔN hai bên bàn trà: phòng nhỏ hoặc không đặt được ghế đơn ----
                        var side = new List<Pl>();
                        // Poufs are tried in rooms under 18 m² or when no armchair fit, rotating
                        // the pouf model by k.
                        if (pares.Count > 0 && table != null && (sqm < 18 || arms.Count == 0))
                        {
                            var pd = pares[k % pares.Count];
                            foreach (int sgn in new[] { 1, -1 })
                            {
                                var pl = Place(r, pd, wi, dx + sgn * (table.S.W / 2 + 250 + pd.W / 2),
                                    table.Off + table.S.D / 2 - pd.D / 2);
                                if (Ok(r, pl, pls.Concat(side), dz)) side.Add(pl);
                            }
                        }

                        // The base layout always goes in, tagged with variant 0.
                        outLs.Add(new Layout { Items = locked, Score = score, Desc = desc + tvDesc,
                            Tag = wi + "|" + sofa.Name + "|0" });
                        // The armchair variant earns 3 for two chairs or 1 for one, plus 2 when
                        // across is 3800 or more, less 3 under 14 m².
                        if (arms.Count > 0)
                            outLs.Add(new Layout
                            {
                                Items = locked.Concat(arms).ToList(),
                                Score = score + (arms.Count == 2 ? 3 : 1) + (across >= 3800 ? 2 : 0) - (sqm < 14 ? 3 : 0),
                                Desc = desc + ", " + arms.Count + " ghế đơn " + arm.Name + tvDesc,
                                Tag = wi + "|" + sofa.Name + "|" + arms.Count
                            });
                        // The pouf variant earns more in small rooms, plus 0.5 for a pair.
                        if (side.Count > 0)
                            outLs.Add(new Layout
                            {
                                Items = locked.Concat(side).ToList(),
                                Score = score + (sqm < 16 ? 2.5 : 0.5) + (side.Count == 2 ? 0.5 : 0),
                                Desc = desc + ", " + side.Count + " ghế đôn" + tvDesc,
                                Tag = wi + "|" + sofa.Name + "|D" + side.Count
                            });
                        }
                    }
                }
            }

            // có TV: nếu có phương án đặt được kệ/vách TV thì chỉ giữ các phương án đó
            if (o.Tv && outLs.Any(l => l.Items.Any(p => p.S.Key == "KETV" || p.S.Key == "VACHTV")))
                outLs = outLs.Where(l => l.Items.Any(p => p.S.Key == "KETV" || p.S.Key == "VACHTV")).ToList();

            // The default cap is 8 layouts.
            var cap = o.Max > 0 ? o.Max : 8;
            // Keys go from coarse to fine: wall, then wall and sofa, then the full tag.
            return Diverse(outLs, cap, l => l.Tag.Split('|')[0], l => l.Tag.Substring(0, l.Tag.LastIndexOf('|')), l => l.Tag);
        }

        /// <summary>
        /// Họ của một mẫu: bỏ phần " [..]", số và gạch cuối tên, viết hoa.
        /// </summary>
        static string Family(string name)
        {
            // "Sofa_A12 [x]" becomes "SOFA_A"; a " [" at index 0 is not cut.
            string s = name;
            int br = s.IndexOf(" [");
            if (br > 0) s = s.Substring(0, br);
            s = s.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
            s = s.TrimEnd('_', ' ');
            return s.ToUpperInvariant();
        }

        /// <summary>
        /// Chọn tối đa max phương án: lần lượt theo từng khoá, mỗi giá trị khoá lấy
        /// phương án điểm cao nhất; còn chỗ thì lấp bằng phương án điểm cao.
        /// </summary>
        internal static List<Layout> Diverse(List<Layout> all, int max, params Func<Layout, string>[] keys)
        {
            // Because the pool is sorted once, each key's first hit is the best layout for that
            // key value.
            var pool = all.OrderByDescending(l => l.Score).ToList();
            var outLs = new List<Layout>();
            foreach (var key in keys)
            {
                // Seeding with already-picked layouts makes a finer key add only values not yet
                // covered.
                var got = new HashSet<string>(outLs.Select(key));
                foreach (var l in pool)
                {
                    if (outLs.Count >= max) break;
                    if (!outLs.Contains(l) && got.Add(key(l))) outLs.Add(l);
                }
            }
            // Leftover places go to the highest-scoring layouts not yet chosen.
            foreach (var l in pool)  // còn chỗ: lấp phương án cùng dạng, điểm cao trước
            {
                if (outLs.Count >= max) break;
                if (!outLs.Contains(l)) outLs.Add(l);
            }
            // The result is re-sorted, so its order does not reflect the key pass that picked each
            // layout.
            return outLs.OrderByDescending(l => l.Score).ToList();
        }
    }
}
