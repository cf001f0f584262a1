/*
 * Generates and maintains electrical and water-supply/drainage drawings on copies of each floor
 * plan in the active drawing, with AutoCAD commands, a `vnm-dn` Lisp entry point and the helpers
 * behind both. Electrical runs take a layout (DnElec) or the devices already tagged on the plan,
 * assign circuits, then draw in a fixed order: symbols, height notes, wires, AC pipes. Each plan
 * copy has a DnBoard. Symbols, arrow wires and room labels reserve space on it first, so later
 * text goes into free space. Every generated entity gets a string-array tag through DnCad.Put.
 * Later runs read, erase or keep entities by that tag, and every change runs inside one document
 * lock and one transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace TorvoLia
{
    public class DnCmds
    {
        /// <summary>
        /// Read on every access, so a command always uses whichever drawing is active when it runs;
        /// it is null when no document is open, and Run checks for that.
        /// </summary>
        static Document Doc { get { return Application.DocumentManager.MdiActiveDocument; } }
        /// <summary>
        /// Parsed again from UiMem on every access, so a change stored under "dn_opt" (for example
        /// by the Lisp OPT call) takes effect on the next read without a restart.
        /// </summary>
        internal static DnOpt Opt { get { return DnOpt.Parse(UiMem.Get("dn_opt")); } }

        /// <summary>
        /// Returns the drawing scale factor used for all text heights and offsets. An option value
        /// of 10 or more wins outright. Otherwise the model-space dimensions vote with their
        /// rounded Dimscale, counting only values from 10 to 1000, and the most frequent value is
        /// returned. Example: dimensions with Dimscale 50, 50 and 100 give 50. With no votes, the
        /// database Dimscale is used if it lies in range, else 100.
        /// </summary>
        internal static double Scale(Database db)
        {
            DnOpt o = Opt;
            if (o.Scale >= 10) return o.Scale;
            // tự động: tham số Dimscale của các kích thước trong file (phổ biến nhất trong 10..1000)
            Dictionary<double, int> votes = new Dictionary<double, int>();
            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    int n = 0;
                    foreach (ObjectId id in ms)
                    {
                        // The class check reads only the ObjectId, so non-dimension entities are
                        // skipped without opening them.
                        if (!id.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(Dimension)))) continue;
                        Dimension d = (Dimension)tr.GetObject(id, OpenMode.ForRead);
                        double s = Math.Round(d.Dimscale);
                        if (s >= 10 && s <= 1000) { int c0; votes.TryGetValue(s, out c0); votes[s] = c0 + 1; }
                        // n counts only dimensions, so the scan stops after 401 of them, which
                        // keeps the cost bounded on large drawings.
                        if (++n > 400) break;
                    }
                    tr.Commit();
                }
            }
            catch { }
            if (votes.Count > 0) return votes.OrderByDescending(kv => kv.Value).First().Key;
            double v = db.Dimscale;
            return (v >= 10 && v <= 1000) ? Math.Round(v) : 100d;
        }

        /// <summary>
        /// Whole numbers with the invariant culture, so exported text never depends on the
        /// machine's decimal separator.
        /// </summary>
        static string Fmt(double v) { return v.ToString("0", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Finds the plan copy of one system for one floor, matched by floor name; null when that
        /// system has no copy for the floor yet.
        /// </summary>
        static DnCad.Copy CopyOf(List<DnCad.Copy> copies, string sys, DnFloor f)
        {
            return copies.FirstOrDefault(c => c.Sys == sys && c.Floor == f.Name);
        }

        // đọc thiết bị từ các đám (DEV;plan;floor;...) của 1 tầng; gán phòng và phòng chủ của công tắc
        internal static List<DnDev> ReadDevs(Transaction tr, Database db, DnFloor f, List<DnCad.Copy> copies)
        {
            List<DnDev> res = new List<DnDev>();
            // Only tags of at least 15 fields describe a device, in the field order that DevX
            // writes. Fields 0 to 2 must be DEV, an electrical plan and this floor's name.
            foreach (var t in DnCad.Tagged(tr, db))
            {
                string[] a = t.Item2;
                if (a.Length < 15 || a[0] != "DEV" || !DnCad.IsElec(a[1]) || a[2] != f.Name) continue;
                BlockReference br = t.Item1 as BlockReference;
                if (br == null) continue;
                DnCad.Copy c = CopyOf(copies, a[1], f);
                if (c == null) continue;
                // P is stored relative to the plan copy (block position minus the copy offset), so
                // the same device lines up with the floor's room geometry on every copy.
                DnDev d = new DnDev { Code = a[3], Key = a[4], Link = a[5], Group = a[6], Circuit = a[7], Note = a[10], Pw = DnCad.Num(a[11]), H = DnCad.Num(a[12]),
                    Auto = a[13] == "1", Dedicated = a[14] == "1", P = new DnPt(br.Position.X - c.Dx, br.Position.Y - c.Dy), Rot = br.Rotation, Tag = br.ObjectId, Plan = a[1] };
                // Room lookup falls back step by step. First the room that contains the point.
                // Then the room named in field 9, if it lies within 600 of the point. Then the
                // nearest room closer than 300. Otherwise -1 and an empty room name.
                d.Room = f.RoomAt(d.P);
                if (d.Room < 0) d.Room = f.Rooms.FindIndex(r => r.Name == a[9] && DnGeo.DistB(r.Poly, d.P) < 600);
                if (d.Room < 0)
                {
                    double best = 300;
                    for (int j = 0; j < f.Rooms.Count; j++)
                    {
                        double dist = DnGeo.DistB(f.Rooms[j].Poly, d.P);
                        if (dist < best) { best = dist; d.Room = j; }
                    }
                }
                d.RoomName = d.Room >= 0 ? f.Rooms[d.Room].Name : "";
                res.Add(d);
            }
            // công tắc: phòng chủ = phòng có nhiều đèn nối vào nhất
            foreach (DnDev sw in res.Where(d => d.Grp == 'K'))
            {
                List<DnDev> lamps = res.Where(d => d.Grp == 'L' && d.Link == sw.Key && sw.Key != "").ToList();
                sw.Owner = lamps.Count > 0 ? lamps.GroupBy(d => d.Room).OrderByDescending(g => g.Count()).First().Key : sw.Room;
            }
            return res;
        }

        static string[] DevX(DnFloor f, DnDev d)
        {
            // Field order must match the indices ReadDevs reads: Code 3, Key 4, Link 5, Group 6,
            // Circuit 7, Owner 8, room name 9, Note 10, Pw 11, H 12, then Auto and Dedicated as
            // "1"/"0" in 13 and 14. DoElec also relies on field 13 to erase automatic devices.
            return new string[] { "DEV", d.Plan, f.Name, d.Code, d.Key, d.Link, d.Group, d.Circuit, d.Owner.ToString(CultureInfo.InvariantCulture), d.RoomName, d.Note,
                DnCad.N(d.Pw), DnCad.N(d.H), d.Auto ? "1" : "0", d.Dedicated ? "1" : "0" };
        }

        static string DevLabel(DnDev d)
        {
            // Only the listed codes show their Note as text, and OC_R does so unless its Note is
            // "ĐH". Every other device starts with an empty label.
            string s = d.Code == "DH" || d.Code == "DNG" || d.Code == "BNL" || d.Code == "TD" || d.Code == "TDT" ? d.Note
                : d.Code == "OC_R" && d.Note != "ĐH" ? d.Note : "";
            DnSym sym = DnSym.Of(d.Code);
            // The "h" suffix appears for every OC_R with a positive H, and for other symbols only
            // when H differs from the symbol's default by more than 1. Example: H 1400 against a
            // default of 300 gives "h1400". An empty result makes DevText draw nothing.
            if (d.H > 0 && (d.Code == "OC_R" || sym != null && Math.Abs(d.H - sym.H) > 1))
                s = (s == "" ? "" : s + " ") + "h" + d.H.ToString("0", CultureInfo.InvariantCulture);
            return s;
        }

        /// <summary>
        /// Maps a symbol code to the group name used in the height-note list. Codes that return
        /// null never appear in those notes.
        /// </summary>
        static string HName(string code)
        {
            switch (code)
            {
                case "CT1":
                case "CT2":
                case "CT3":
                case "CT_DAO":
                case "CT2_DAO":
                case "CT3_DAO":
                case "CT_BNL":
                    return "Công tắc";
                case "OC": return "Ổ cắm";
                case "OC_CAO": return "Ổ cắm mặt bếp / bàn";
                case "OC_KN": return "Ổ cắm chống nước";
                case "BNL": return "Bình nóng lạnh";
                case "DH": return "Điều hòa (đáy)";
                case "DEN_GUONG": return "Đèn gương";
                case "DEN_TUONG": return "Đèn tường";
                case "TD":
                case "TDT":
                    return "Tủ điện (đáy)";
                default: return null;
            }
        }

        // ghi chú cao độ lắp đặt tiêu chuẩn dưới tên mỗi mặt bằng điện
        static void HeightNotes(Transaction tr, Database db, DnFloor f, List<DnDev> devs, double S)
        {
            // Title entities tagged TEN for this floor mark where each electrical plan's name
            // sits; a plan with no title gets no height notes.
            var titles = DnCad.Tagged(tr, db).Where(t => t.Item2[0] == "TEN" && t.Item2.Length > 2 && t.Item2[2] == f.Name).ToList();
            foreach (string s in DnCad.ElecSys)
            {
                List<Entity> ents = titles.Where(t => t.Item2[1] == s).Select(t => t.Item1).ToList();
                if (ents.Count == 0) continue;
                SortedDictionary<double, List<string>> byH = new SortedDictionary<double, List<string>>();
                // Panels (group 'P') are listed on every electrical plan, other devices only on
                // their own plan. Only devices whose H is within 1 of the symbol default are
                // listed here, because DevLabel already writes non-default values beside the
                // symbol.
                foreach (DnDev d in devs.Where(x => x.Plan == s || x.Grp == 'P'))
                {
                    DnSym sym = DnSym.Of(d.Code);
                    string hn = HName(d.Code);
                    if (sym == null || hn == null || d.H <= 0 || Math.Abs(d.H - sym.H) > 1) continue;
                    List<string> l;
                    // SortedDictionary keeps heights ascending, and each group name is listed only
                    // once per height.
                    if (!byH.TryGetValue(d.H, out l)) byH[d.H] = l = new List<string>();
                    if (!l.Contains(hn)) l.Add(hn);
                }
                if (byH.Count == 0) continue;
                double x0 = double.MaxValue, y0 = double.MaxValue;
                foreach (Entity e in ents)
                {
                    // Entities without valid extents throw here; they are skipped, and if none has
                    // extents the plan gets no note.
                    try { Extents3d ex = e.GeometricExtents; x0 = Math.Min(x0, ex.MinPoint.X); y0 = Math.Min(y0, ex.MinPoint.Y); } catch { }
                }
                if (x0 == double.MaxValue) continue;
                double th = 2.2 * S, y = y0 - 1.2 * th;
                List<string> lines = new List<string> { "CAO ĐỘ LẮP ĐẶT (mm):" };
                foreach (var kv in byH)
                    foreach (string n in kv.Value) lines.Add(n + ": " + kv.Key.ToString("0", CultureInfo.InvariantCulture));
                foreach (string ln in lines)
                {
                    DBText txt = DnCad.Text(tr, db, ln, new DnPt(x0, y), th, 0, "DN-CHU", 0);
                    DnCad.Put(txt, new string[] { "CHU", s, f.Name });
                    y -= 1.45 * th;
                }
            }
        }

        /// <summary>
        /// Returns one board for every electrical system, seeded with the room label boxes at that
        /// copy's offset. A system without a copy gets an empty board, so indexing boards by any
        /// electrical system never misses.
        /// </summary>
        static Dictionary<string, DnBoard> ElecBoards(DnFloor f, List<DnCad.Copy> copies)
        {
            Dictionary<string, DnBoard> res = new Dictionary<string, DnBoard>();
            foreach (string s in DnCad.ElecSys)
            {
                DnCad.Copy c = CopyOf(copies, s, f);
                res[s] = c != null ? RoomBoard(f, new DnPt(c.Dx, c.Dy)) : new DnBoard();
            }
            return res;
        }

        /// <summary>
        /// Places one device label. The default spot lies off the symbol along its rotation plus
        /// 90°, at a distance set by the code. Horizontal alignment follows that direction: 0 when
        /// it points clearly right, 2 when clearly left, else 1, with 0.6·S extra clearance.
        /// </summary>
        static void DevText(Transaction tr, Database db, DnFloor f, string sys, DnDev d, DnPt p, double S, string kind, DnBoard bd)
        {
            string lab = DevLabel(d);
            if (lab == "") return;
            DnPt dir = DnPt.Dir(d.Rot + Math.PI / 2);
            double dist = d.Code == "DH" ? 3.4 : d.Code == "BNL" ? 4.6 : d.Code == "DNG" ? 4.2 : 3.2;
            DnPt at = p + dir * (dist * S);
            int h = dir.X > 0.6 ? 0 : dir.X < -0.6 ? 2 : 1;
            if (h == 1) at += dir * (0.6 * S);
            double th = (d.Grp == 'P' ? 2.2 : 1.8) * S;
            List<Tuple<DnPt, int, double>> cands = new List<Tuple<DnPt, int, double>> { Tuple.Create(at, h, 0.0) };
            double bx0 = f.Rooms.Min(r => r.X0), by0 = f.Rooms.Min(r => r.Y0);
            double bx1 = f.Rooms.Max(r => r.X1), by1 = f.Rooms.Max(r => r.Y1);
            // off0 is the copy offset, so subtracting it moves a candidate back to floor
            // coordinates for the check against the floor's overall room extents.
            DnPt off0 = p - d.P;
            // vị trí quanh ký hiệu: ưu tiên chỗ nằm trong khung nhà
            cands.AddRange(DnBoard.Around(p, th, new double[] { 3.4 * S, 5 * S, 6.6 * S, 8.5 * S, 10.5 * S })
                .Select((c, i) => new { c, i })
                .OrderBy(x => { DnPt o = x.c.Item1 - off0; return o.X >= bx0 && o.X <= bx1 && o.Y >= by0 && o.Y <= by1 ? 0 : 1; })
                .ThenBy(x => x.i)
                .Select(x => x.c));
            // Place returns the index of the first candidate that fits, or a negative value. In
            // that case the label is still drawn at the default spot and that area is taken on the
            // board. Without a board the default is used.
            int bi = bd != null ? bd.Place(lab, th, cands) : 0;
            if (bi < 0) { bi = 0; bd.Take(lab, at, th, h, 0); }
            DBText t = DnCad.Text(tr, db, lab, cands[bi].Item1, th, 0, "DN-CHU", cands[bi].Item2);
            DnCad.Put(t, new string[] { kind, sys, f.Name });
        }

        // draw device symbol blocks at home positions, tagged with their DEV data
        static void DrawDevs(Transaction tr, Database db, DnFloor f, List<DnCad.Copy> copies, List<DnDev> devs, double S,
            bool acPlan, Dictionary<string, DnBoard> boards)
        {
            Dictionary<DnDev, DnPt> home = new Dictionary<DnDev, DnPt>();
            foreach (DnDev d in devs)
            {
                // Devices without a plan get one from DnElec.PlanOf. A plan with no copy on this
                // floor falls back to the lighting copy "L", and Plan is rewritten to "L" so later
                // lookups such as boards[d.Plan] use the copy actually drawn on.
                if (d.Plan == "") d.Plan = DnElec.PlanOf(d, acPlan);
                DnCad.Copy c = CopyOf(copies, d.Plan, f) ?? CopyOf(copies, "L", f);
                if (c == null) continue;
                if (CopyOf(copies, d.Plan, f) == null) d.Plan = "L";
                DnPt h = new DnPt(d.P.X + c.Dx, d.P.Y + c.Dy);
                home[d] = h;
                // An existing, unerased symbol is reused and only retagged, which keeps hand-moved
                // positions. Otherwise a new symbol is inserted, rotated only when its symbol is a
                // wall type, on the panel or device layer.
                BlockReference br = (d.Tag is ObjectId t1 && t1.IsNull == false && ((ObjectId)d.Tag).IsErased == false)
                    ? (BlockReference)tr.GetObject((ObjectId)d.Tag, OpenMode.ForWrite)
                    : DnCad.Sym(tr, db, d.Code, h, DnSym.Of(d.Code) != null && DnSym.Of(d.Code).Wall ? d.Rot : 0, S, d.Grp == 'P' ? "DN-D-TUDIEN" : "DN-D-THIETBI");
                d.Tag = br.ObjectId;
                DnCad.Put(br, DevX(f, d));
                // Reserves a circle around the symbol on the board so labels avoid it. Example: at
                // S=100, DH and DNG reserve 450, BNL and panels 350, everything else 200. Panels
                // reserve on every electrical plan because they are repeated there.
                double rad = (d.Code == "DH" || d.Code == "DNG" ? 4.5 : d.Code == "BNL" || d.Grp == 'P' ? 3.5 : 2.0) * S;
                if (boards != null) foreach (string ps in d.Grp == 'P' ? (IEnumerable<string>)DnCad.ElecSys : new string[] { d.Plan })
                {
                    DnCad.Copy pc = CopyOf(copies, ps, f);
                    if (pc != null) boards[ps].AddAt(new DnPt(d.P.X + pc.Dx, d.P.Y + pc.Dy), rad);
                }
            }
            // device texts; panels also get a reference symbol on every other elec plan
            foreach (DnDev d in devs)
            {
                DnPt h;
                if (home.TryGetValue(d, out h))
                {
                    DevText(tr, db, f, d.Plan, d, h, S, "CHU", boards != null ? boards[d.Plan] : null);
                    // Each other electrical plan with a copy gets a TUREF-tagged panel symbol and
                    // label; IsElecDerived erases these on the next run.
                    if (d.Grp == 'P') foreach (string ps in DnCad.ElecSys.Where(x => x != d.Plan))
                    {
                        DnCad.Copy pc = CopyOf(copies, ps, f);
                        if (pc == null) continue;
                        DnPt q = new DnPt(d.P.X + pc.Dx, d.P.Y + pc.Dy);
                        BlockReference br = DnCad.Sym(tr, db, d.Code, q, d.Rot, S, "DN-D-TUDIEN");
                        DnCad.Put(br, new string[] { "TUREF", ps, f.Name });
                        DevText(tr, db, f, ps, d, q, S, "TUREF", boards != null ? boards[ps] : null);
                    }
                }
            }
        }

        // reserve the board area along arrow wires so labels placed later don't land on them
        static void ReserveArrows(DnFloor f, List<DnCad.Copy> copies, List<DnWire> ws, double S, Dictionary<string, DnBoard> boards)
        {
            // Reserves only the straight chord between the first and last points, as a rectangle
            // 0.8·S to each side. Wires with ends closer than 1 unit reserve nothing.
            foreach (DnWire w in ws.Where(x => x.Arrow && x.Pts.Count >= 2))
            {
                DnCad.Copy c = CopyOf(copies, w.Plan, f) ?? CopyOf(copies, "L", f);
                if (c == null || boards.ContainsKey(c.Sys) == false) continue;
                DnPt off = new DnPt(c.Dx, c.Dy);
                DnPt a = w.Pts[0] + off, b = w.Pts[w.Pts.Count - 1] + off;
                if (a.Dist(b) < 1) continue;
                boards[c.Sys].AddRect((a + b) * 0.5, (b - a).Unit, a.Dist(b) / 2, 0.8 * S);
            }
        }

        // draw wires (+ arrow heads) tagged with circuit and label; labels are placed on the board
        static void DrawWires(Transaction tr, Database db, DnFloor f, List<DnCad.Copy> copies, List<DnWire> ws, double S, Dictionary<string, DnBoard> boards)
        {
            foreach (DnWire w in ws)
            {
                DnCad.Copy c = CopyOf(copies, w.Plan, f) ?? CopyOf(copies, "L", f);
                if (c == null) continue;
                string sys = c.Sys;
                DnPt off = new DnPt(c.Dx, c.Dy);
                // An explicit layer wins, otherwise dashed wires go on the socket-wire layer. The
                // same condition picks the 0.3·S value passed to DnCad.Poly, and 0 otherwise.
                string layer = w.Layer != "" ? w.Layer : w.Dashed ? "DN-D-DAYOC" : "DN-D-DAY";
                string kind = w.Circuit == "ONGDH" ? "ONGDH" : "DAY";
                List<DnPt> pts = w.Pts.Select(p => p + off).ToList();
                Polyline pl = DnCad.Poly(tr, db, pts, w.Bulge, layer, false, (w.Dashed || w.Layer != "") ? 0.3 * S : 0);
                DnCad.Put(pl, new string[] { kind, sys, f.Name, w.Circuit, w.Label });
                if (w.Arrow && pts.Count >= 2)
                {
                    // The arrow head is a two-vertex polyline 1.6·S long along the last segment.
                    // Its width tapers from 0.7·S to 0 at the wire end.
                    DnPt d = (pts[pts.Count - 1] - pts[pts.Count - 2]).Unit;
                    DnPt tp = pts[pts.Count - 1];
                    Polyline arr = new Polyline();
                    arr.AddVertexAt(0, new Point2d(tp.X - d.X * 1.6 * S, tp.Y - d.Y * 1.6 * S), 0, 0.7 * S, 0);
                    arr.AddVertexAt(1, new Point2d(tp.X, tp.Y), 0, 0, 0);
                    arr.Layer = layer;
                    DnCad.Ms(tr, db).AppendEntity(arr); tr.AddNewlyCreatedDBObject(arr, true);
                    DnCad.Put(arr, new string[] { kind, sys, f.Name, w.Circuit });
                }
                if (w.Label != "")
                {
                    double rot = w.LabelRot;
                    // Rotations past the positive threshold lose π and those below the negative
                    // gain π, turning such labels by half a turn. Values between the thresholds
                    // are unchanged.
                    if (rot > 1.5707973267948965) rot -= Math.PI; else if (rot < -1.5707953267948966) rot += Math.PI;
                    double th = 1.8 * S;
                    DnPt anchor = w.LabelAt + off + DnPt.Dir(rot + Math.PI / 2) * (1.2 * S);
                    List<Tuple<DnPt, int, double>> cands = new List<Tuple<DnPt, int, double>>();
                    // Candidate order sets priority: the offset anchor first (left-aligned for
                    // arrows, centred otherwise), then spots along the wire's chord, then rings
                    // around a point 1·S beyond an arrow tip.
                    cands.Add(Tuple.Create(anchor, w.Arrow ? 0 : 1, rot));
                    if (pts.Count >= 2) cands.AddRange(DnBoard.Along(pts[0], pts[pts.Count - 1], 1.2 * S));
                    if (w.Arrow && pts.Count >= 2)
                    {
                        DnPt d = (pts[pts.Count - 1] - pts[pts.Count - 2]).Unit;
                        cands.AddRange(DnBoard.Around(pts[pts.Count - 1] + d * (1.0 * S), th, new double[] { 1.5 * S, 3.0 * S, 4.5 * S }));
                    }
                    DnBoard b = boards != null ? boards[sys] : null;
                    int bi = b != null ? b.Place(w.Label, th, cands) : 0;
                    // A label with no free spot is dropped unless its wire is an arrow; arrow
                    // labels are forced onto the anchor and that area is taken on the board.
                    if (bi < 0)
                    {
                        if (w.Arrow == false) continue;
                        bi = 0; b.Take(w.Label, anchor, th, 0, rot); // arrows MUST keep a number
                    }
                    DnPt p = cands[bi].Item1; int h = cands[bi].Item2;
                    DBText t = DnCad.Text(tr, db, w.Label, p, th, cands[bi].Item3, "DN-CHU", h);
                    DnCad.Put(t, new string[] { "CHU", sys, f.Name });
                }
            }
        }

        // make sure the lighting and socket plan copies (and the AC plan when needed) exist for this floor
        static void EnsureElecCopies(Transaction tr, Database db, DnFloor f, List<DnCad.Copy> copies, double S, bool ac)
        {
            // Lighting and socket copies are always ensured; the AC copy only when ac is set.
            DnCad.EnsureCopy(tr, db, f, "L", copies, S, false);
            DnCad.EnsureCopy(tr, db, f, "O", copies, S, false);
            if (ac) DnCad.EnsureCopy(tr, db, f, "A", copies, S, false);
        }

        // ---------------- core commands ----------------

        // generated elec entities of a floor: wires, labels, panel references, AC pipes
        static bool IsElecDerived(string[] a, DnFloor f)
        {
            // Matches the generated wires, labels, panel references and AC pipes of one floor's
            // electrical plans. Device tags are left out, so each caller decides which devices to
            // erase.
            return a.Length > 2 && DnCad.IsElec(a[1]) && a[2] == f.Name
                && (a[0] == "DAY" || a[0] == "CHU" || a[0] == "TUREF" || a[0] == "ONGDH");
        }

        /// <summary>
        /// Lays out electrical plans for the picked floors; a null pick means every floor. Floors
        /// that already hold devices are kept unless redo is set. Results go to one line per floor,
        /// with " ! " lines for layout and floor notes, and are also written to the ribbon log.
        /// </summary>
        internal static string DoElec(Document doc, Func<DnFloor, bool> pick, bool redo)
        {
            Database db = doc.Database;
            string err; List<DnFloor> floors = DnCad.ReadFloors(db, out err);
            if (floors.Count == 0) return err;
            DnOpt o = Opt; double S = Scale(db);
            List<string> notes = new List<string>();
            // layouts are computed before locking; AC mode when any chosen floor's layout has an AC unit
            Dictionary<DnFloor, DnElecResult> lay = floors.Where(f => pick == null || pick(f)).ToDictionary(f => f, f => DnElec.Layout(f, o, f.Index == 0));
            bool ac = o.AcPlan && lay.Values.Any(r => r.Devs.Any(d => d.Code == "DH"));
            using (DocumentLock lk = doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                DnCad.Prepare(tr, db);
                List<DnCad.Copy> copies = DnCad.Copies(tr, db);
                // AC mode also turns on when the drawing already has an AC plan copy, so an
                // existing AC plan is kept in use.
                ac = ac || copies.Any(c2 => c2.Sys == "A");
                foreach (DnFloor f in floors)
                {
                    DnElecResult r;
                    if (lay.TryGetValue(f, out r) == false) continue;
                    EnsureElecCopies(tr, db, f, copies, S, ac);
                    List<DnDev> existed = ReadDevs(tr, db, f, copies);
                    if (existed.Count > 0 && redo == false) { notes.Add(f.Name + ": đã có bố trí (giữ)"); continue; }
                    // On redo, the derived entities and automatic devices (field 13 "1") are
                    // erased. Hand-placed devices stay and are read into manual.
                    DnCad.EraseWhere(tr, db, a => IsElecDerived(a, f) || (a[0] == "DEV" && a.Length > 13 && DnCad.IsElec(a[1]) && a[2] == f.Name && a[13] == "1"));
                    // redo: auto devices are replaced, hand-placed devices (DNKH) are kept;
                    // a hand-placed panel overrides the layout's panel position
                    List<DnDev> manual = existed.Where(d => d.Auto == false).ToList();
                    // A layout device is dropped when a manual device of the same group lies
                    // within 300. Example: a manual socket at (1000,2000) removes an automatic
                    // socket at (1100,2000).
                    r.Devs.RemoveAll(d => manual.Any(m => m.Grp == d.Grp && m.P.Dist(d.P) < 300));
                    List<DnDev> devs = r.Devs.Concat(manual).ToList();
                    DnDev pm = manual.FirstOrDefault(d => d.Grp == 'P');
                    // A manual panel replaces every automatic panel and moves the layout's panel
                    // to its position and rotation. Its Note, when set, becomes the panel code.
                    if (pm != null)
                    {
                        devs.RemoveAll(d => d.Grp == 'P' && d.Auto);
                        r.Panel.P = pm.P; r.Panel.Rot = pm.Rot; r.Panel.Code = pm.Note != "" ? pm.Note : r.Panel.Code;
                    }
                    foreach (DnDev d in devs)
                        if (d.Plan == "") d.Plan = DnElec.PlanOf(d, ac);
                    DnElec.Circuits(f, r.Panel, devs, o);
                    Dictionary<string, DnBoard> boards = ElecBoards(f, copies);
                    List<DnWire> ws = DnElec.Wires(r.Panel, devs, S, ac);
                    // Arrow wires reserve their area before any device label is placed, because
                    // DrawDevs runs next and fills the boards.
                    ReserveArrows(f, copies, ws, S, boards);
                    DrawDevs(tr, db, f, copies, devs, S, ac, boards);
                    HeightNotes(tr, db, f, devs, S);
                    DrawWires(tr, db, f, copies, ws, S, boards);
                    DrawWires(tr, db, f, copies, DnElec.AcPipes(f, devs, S), S, boards);
                    notes.Add(f.Name + ": " + devs.Count + " thiết bị, " + r.Panel.Circuits.Count + " lộ (" + r.Panel.Code + ")");
                    notes.AddRange(r.Notes.Concat(f.Notes).Select(x => "  ! " + x));
                }
                // One commit for all floors: an exception before this point disposes the
                // transaction uncommitted, so no floor keeps a partial result.
                tr.Commit();
            }
            RibbonUi.Log("DNBT: " + string.Join(" | ", notes));
            return string.Join("\n", notes);
        }

        // re-circuit and redraw the wiring of the devices already on a floor (hand edits are kept)
        internal static string DoRewire(Document doc, Func<DnFloor, bool> pick)
        {
            Database db = doc.Database;
            string err; List<DnFloor> floors = DnCad.ReadFloors(db, out err);
            if (floors.Count == 0) return err;
            DnOpt o = Opt; double S = Scale(db);
            List<string> notes = new List<string>();
            using (DocumentLock lk = doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                DnCad.Prepare(tr, db);
                List<DnCad.Copy> copies = DnCad.Copies(tr, db);
                // Here AC mode depends only on whether an AC plan copy exists.
                bool ac = copies.Any(c => c.Sys == "A");
                foreach (DnFloor f in floors)
                {
                    if (pick != null && pick(f) == false) continue;
                    List<DnDev> devs = ReadDevs(tr, db, f, copies);
                    if (devs.Count == 0) continue;
                    DnPanel p = PanelOf(f, devs, o);
                    DnCad.EraseWhere(tr, db, a => IsElecDerived(a, f));
                    // outdoor AC units for the current devices
                    int k = 0; DnElec.PlaceOutdoor(f, devs, d => { d.Key = "R" + DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture) + (++k); d.Plan = DnElec.PlanOf(d, ac); devs.Add(d); return d; });
                    DnElec.Circuits(f, p, devs, o);
                    Dictionary<string, DnBoard> boards = ElecBoards(f, copies);
                    List<DnWire> ws = DnElec.Wires(p, devs, S, ac);
                    ReserveArrows(f, copies, ws, S, boards);
                    DrawDevs(tr, db, f, copies, devs, S, ac, boards);
                    HeightNotes(tr, db, f, devs, S);
                    DrawWires(tr, db, f, copies, ws, S, boards);
                    DrawWires(tr, db, f, copies, DnElec.AcPipes(f, devs, S), S, boards);
                    notes.Add(f.Name + ": " + devs.Count + " thiết bị, " + p.Circuits.Count + " lộ");
                }
                tr.Commit();
            }
            // Floors without devices are skipped; when none has any, a message tells the user to
            // run DNBT first.
            return notes.Count > 0 ? string.Join("\n", notes) : "Chưa có bố trí điện (chạy DNBT trước).";
        }

        // the floor's panel: from tags, else from a fresh layout
        internal static DnPanel PanelOf(DnFloor f, List<DnDev> devs, DnOpt o)
        {
            // The first panel device that is not CTO gives the panel. Its code is the Note, else
            // "TĐT" for TDT, else "TĐ-" plus the floor code. Without one, a fresh layout for the
            // floor provides the panel.
            DnDev pd = devs.FirstOrDefault(d => d.Grp == 'P' && d.Code != "CTO");
            if (pd != null) return new DnPanel { Code = pd.Note != "" ? pd.Note : (pd.Code == "TDT" ? "TĐT" : "TĐ-" + f.Code), Floor = f.Code, P = pd.P, Rot = pd.Rot, Main = pd.Code == "TDT" };
            DnElecResult r = DnElec.Layout(f, o, f.Index == 0);
            return r.Panel;
        }

        // panels of all floors with their circuits; the TĐT panel (else the first) becomes
        // the main panel with one feeder circuit per other panel
        internal static List<DnPanel> Panels(Transaction tr, Database db, List<DnFloor> floors, out List<string> notes)
        {
            notes = new List<string>();
            DnOpt o = Opt; List<DnCad.Copy> copies = DnCad.Copies(tr, db);
            List<DnPanel> res = new List<DnPanel>();
            foreach (DnFloor f in floors)
            {
                List<DnDev> devs = ReadDevs(tr, db, f, copies);
                if (devs.Count == 0) continue;
                DnPanel p = PanelOf(f, devs, o);
                // Panels and DNG devices are left out of circuit grouping.
                List<DnDev> ms = devs.Where(d => d.Grp != 'P' && d.Code != "DNG").ToList();
                if (ms.Any(d => d.Circuit == ""))
                {
                    // If any device lacks a circuit, the floor's circuits are computed again in
                    // memory only (nothing is redrawn here) and the user is told to run DNDD.
                    DnElec.Circuits(f, p, devs, o); // stale floor: plan it fresh, note
                    notes.Add(f.Name + ": có thiết bị chưa đi dây — chạy DNDD để cập nhật dây.");
                }
                else
                {
                    // Tagged circuit codes are rebuilt as circuits. Order is lighting (L), then S,
                    // then W, then the rest; within a kind shorter codes come first, then
                    // alphabetical order, so L2 precedes L10.
                    foreach (var g in ms.GroupBy(d => d.Circuit).OrderBy(g => g.Key[0] == 'L' ? 0 : g.Key[0] == 'S' ? 1 : g.Key[0] == 'W' ? 2 : 3).ThenBy(g => g.Key.Length).ThenBy(g => g.Key))
                    {
                        // Kind comes from the first letter. R and W keep their letter, and any
                        // code not starting with L, W or R becomes S.
                        DnCircuit c = new DnCircuit { Code = g.Key, Kind = g.Key.Substring(0, 1) == "L" ? "L" : g.Key.Substring(0, 1) == "W" ? "W" : g.Key.Substring(0, 1) == "R" ? "R" : "S" };
                        c.Devs.AddRange(g);
                        // The representative is the first dedicated device that is not CT_BNL,
                        // else the first device. Kinds other than L, S and W are named from it,
                        // and any BNL in the group gives the water-heater name.
                        DnDev rep = g.FirstOrDefault(d => d.Dedicated && d.Code != "CT_BNL") ?? g.First();
                        c.Name = c.Kind == "L" ? "Chiếu sáng " + g.Key.Substring(1)
                            : c.Kind == "S" ? "Ổ cắm " + g.Key.Substring(1)
                            : c.Kind == "W" ? "Ổ cắm khu ướt " + g.Key.Substring(1)
                            : (rep.Code == "BNL" || g.Any(d => d.Code == "BNL") ? "Bình nóng lạnh " : rep.Note == "ĐH" ? "Điều hòa " : rep.Note + " ") + rep.RoomName;
                        p.Circuits.Add(c);
                    }
                    // The sub-panel is calculated with 1 as the last argument. Main-panel phases
                    // are copied back after the main panel has been calculated.
                    DnElec.NameSockets(p); DnCalc.Panel(p, o.SocketWire, 1); // phase for mains: set below
                }
                res.Add(p);
            }
            // main panel = the one marked TĐT, else the first
            DnPanel main = res.FirstOrDefault(p => p.Main) ?? res.FirstOrDefault();
            if (main != null)
            {
                main.Main = true; if (main.Code.StartsWith("TĐT") == false) main.Code = "TĐT";
                // Each other panel becomes one feeder circuit "F" plus the floor code. Its load,
                // current, rating, section and cable are copied from that panel's calculated
                // values, with a fixed 0.85 power factor.
                foreach (DnPanel p in res.Where(p => p != main)) // one feeder circuit per sub-panel
                    main.Circuits.Add(new DnCircuit { Kind = "F", Code = "F" + p.Floor, Name = "Cấp " + p.Code, P = p.Ptt, Ks = 1, Ptt = p.Ptt,
                        Cos = 0.85, I = p.I, In = p.In, S = p.S, Breaker = "MCB 2P " + DnCalc.S(p.In) + "A", Cable = p.Cable });
                DnCalc.Panel(main, o.SocketWire, o.Phase);
                foreach (DnPanel p in res.Where(p => p != main))
                    p.Ph = main.Circuits.FirstOrDefault(c => c.Kind == "F" && c.Code == "F" + p.Floor)?.Ph ?? 0;
            }
            return res;
        }

        /// <summary>
        /// Builds the water drawing for system "C" or another code (DNTN passes "T"). If pipes or
        /// stacks for that system exist and redo is off, nothing changes. Otherwise stack positions
        /// already on the drawing are kept, the network is built again, copies are ensured, the old
        /// system's entities erased, and everything redrawn.
        /// </summary>
        internal static string DoWater(Document doc, string sys, bool redo)
        {
            Database db = doc.Database;
            string err; List<DnFloor> floors = DnCad.ReadFloors(db, out err);
            if (floors.Count == 0) return err;
            DnOpt o = Opt; double S = Scale(db);
            DnPlumbResult res;
            using (DocumentLock lk = doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                DnCad.Prepare(tr, db);
                List<DnCad.Copy> copies = DnCad.Copies(tr, db);
                bool has = DnCad.Tagged(tr, db).Any(t => t.Item2.Length > 1 && t.Item2[1] == sys && (t.Item2[0] == "ONG" || t.Item2[0] == "TRUC"));
                if (has && !redo)
                {
                    // Commits the read-only transaction before the early return.
                    tr.Commit();
                    return "Đã có bản vẽ " + DnCad.SysTitle(sys).ToLowerInvariant() + " (giữ).";
                }
                // trục đã có (kể cả đã dời tay) giữ vị trí
                Dictionary<string, DnPt> keep = KeepStacks(tr, db, floors, copies);
                res = DnPlumb.Build(floors, o, keep);
                Trace("DN " + sys + " build");
                foreach (DnFloor f in floors)
                {
                    DnCad.EnsureCopy(tr, db, f, sys, copies, S, false);
                    Trace("DN " + sys + " nen " + f.Name);
                }
                DnCad.EraseWhere(tr, db, a => a.Length > 1 && a[1] == sys && (a[0] == "ONG" || a[0] == "TRUC" || a[0] == "MARK" || a[0] == "CHU"));
                DrawWater(tr, db, floors, copies, res, sys, S);
                Trace("DN " + sys + " ve");
                tr.Commit();
            }
            res.Notes.AddRange(floors.SelectMany(fl => fl.Notes.Select(x => fl.Name + ": " + x)));
            // "C" counts supply stacks, with C and N pipes. Any other system counts every other
            // stack and pipe, so one run reports both kinds it draws.
            int nStacks = res.Stacks.Count(st => sys == "C" ? st.Sys == "C" : st.Sys != "C");
            int nPipes = res.Pipes.Count(p => sys == "C" ? p.Sys == "C" || p.Sys == "N" : p.Sys != "C" && p.Sys != "N");
            string msg = DnCad.SysTitle(sys) + ": " + nStacks + " trục, " + nPipes + " đoạn ống, " + res.Fix.Count(x => x.Type != "PHEU") + " thiết bị dùng nước";
            if (res.Notes.Count > 0) msg += "\n" + string.Join("\n", res.Notes.Select(x => "  ! " + x));
            return msg;
        }

        /// <summary>
        /// Same as KeepStacks, but reads the plan copies itself for callers that have no list yet.
        /// </summary>
        internal static Dictionary<string, DnPt> KeepStacksAll(Transaction tr, Database db, List<DnFloor> floors)
        {
            return KeepStacks(tr, db, floors, DnCad.Copies(tr, db));
        }

        internal static void Trace(string s)
        {
            // Logging happens only when the UiMem key "dn_trace" equals "1", which the Lisp TRACE
            // call sets.
            if (UiMem.Get("dn_trace") == "1") RibbonUi.Log(s);
        }

        // vị trí trục đang có trên bản vẽ (tọa độ cục bộ của tầng), theo mã trục
        static Dictionary<string, DnPt> KeepStacks(Transaction tr, Database db, List<DnFloor> floors, List<DnCad.Copy> copies)
        {
            Dictionary<string, DnPt> res = new Dictionary<string, DnPt>();
            foreach (var t in DnCad.Tagged(tr, db))
            {
                string[] a = t.Item2;
                if (a[0] != "TRUC" || a.Length < 6) continue;
                BlockReference br = t.Item1 as BlockReference;
                if (br == null) continue;
                DnCad.Copy c = copies.FirstOrDefault(x => x.Sys == a[1] && x.Floor == a[2]);
                DnFloor f = floors.FirstOrDefault(x => x.Name == a[2]);
                if (c != null && f != null && !res.ContainsKey(a[3]))
                    res[a[3]] = f.Local(new DnPt(br.Position.X - c.Dx, br.Position.Y - c.Dy));
            }
            return res;
        }

        /// <summary>
        /// Draws one water system on every floor that has a copy for it, using a board per floor.
        /// Pipes, fixtures and marks reserve space first. Stack labels are placed next, then labels
        /// for HG marks, then pipe labels, so later labels give way to earlier ones.
        /// </summary>
        static void DrawWater(Transaction tr, Database db, List<DnFloor> floors, List<DnCad.Copy> copies, DnPlumbResult R, string sys, double S)
        {
            // "C" owns supply pipes C and N; every other system owns all remaining pipe systems.
            // Floor and Z indices are positions in the floors list.
            Func<string, bool> mine = ps => sys == "C" ? ps == "C" || ps == "N" : ps != "C" && ps != "N";
            int top = floors.Count - 1;
            for (int fi = 0; fi < floors.Count; fi++)
            {
                DnFloor f = floors[fi];
                DnCad.Copy cp = copies.FirstOrDefault(c => c.Sys == sys && c.Floor == f.Name);
                if (cp == null) continue;
                DnPt off = new DnPt(cp.Dx, cp.Dy);
                Trace("DN ve tang " + f.Name);
                DnBoard board = RoomBoard(f, off);
                // PHEU fixtures and those with zero width reserve nothing.
                foreach (DnFix fx in R.Fix.Where(x => x.Floor == fi && x.Type != "PHEU" && x.W > 0))
                    board.AddRect(fx.C + off, fx.Along, fx.W / 2, fx.D / 2);
                List<DnPipe> pipes = R.Pipes.Where(x => x.Floor == fi && mine(x.Sys)).ToList();
                foreach (DnPipe p in pipes)
                {
                    // Pipe systems C and X pass 0 for that argument, the rest 0.3·S. The tag
                    // stores the pipe system and its diameter.
                    Polyline pl = DnCad.Poly(tr, db, p.Pts.Select(q => q + off).ToList(), null, DnCad.PipeLayer(p.Sys), false, p.Sys == "C" || p.Sys == "X" ? 0 : 0.3 * S);
                    DnCad.Put(pl, new string[] { "ONG", sys, f.Name, p.Sys, DnCad.N(p.D) });
                }
                Trace("DN ong xong");
                List<DnMark> marks = R.Marks.Where(x => x.Floor == fi && mine(x.Sys.ToString())).ToList();
                foreach (DnMark m in marks)
                {
                    BlockReference br = DnCad.Sym(tr, db, m.Code, m.P + off, m.Rot, S, m.Code == "HG" || m.Code == "PHEU" || m.Code == "VAN" ? "DN-N-THIETBI" : DnCad.PipeLayer(m.Sys.ToString()));
                    DnCad.Put(br, new string[] { "MARK", sys, f.Name, m.Code, m.Note });
                    board.AddAt(m.P + off, (m.Code == "HG" ? 3.2 : 1.2) * S);
                }
                Trace("DN ky hieu xong");
                // Stacks whose floor range Z0..Z1 includes this floor, ordered by the position of
                // their system's first letter in "XRHCM" and then by code. Letters not in that
                // string sort first.
                List<DnStack> stacks = R.Stacks.Where(x => fi >= x.Z0 && fi <= x.Z1 && mine(x.Sys)).OrderBy(x => "XRHCM".IndexOf(x.Sys[0])).ThenBy(x => x.Code).ToList();
                Dictionary<DnStack, string> labels = new Dictionary<DnStack, string>();
                foreach (DnStack st in stacks)
                {
                    DnPt at = f.World(st.L) + off;
                    BlockReference br = DnCad.Sym(tr, db, "TRUC", at, 0, S, st.Sys == "C" ? "DN-N-LANH" : "DN-N-TRUC");
                    // The floor's own diameter is used if it is positive, else the stack's
                    // maximum. The last tag field is "0" for a kept stack and "1" for a new one.
                    double dia; st.D.TryGetValue(fi, out dia);
                    if (dia <= 0) dia = st.Dmax;
                    DnCad.Put(br, new string[] { "TRUC", sys, f.Name, st.Code, st.Sys, DnCad.N(dia), st.Kept ? "0" : "1" });
                    board.AddAt(at, 1.6 * S);
                    string tail = "";
                    // Suffixes appear only on the bottom floor (index 0) for X, R and M stacks,
                    // and on the top floor for H and C stacks.
                    if (fi == 0 && st.Sys == "X") tail = " ↓ bể phốt";
                    else if (fi == 0 && (st.Sys == "R" || st.Sys == "M")) tail = " ↓ hố ga";
                    else if (fi == top && st.Sys == "H") tail = " ↑ mái";
                    else if (fi == top && st.Sys == "C") tail = " ↓ từ bồn mái";
                    labels[st] = st.Code + " Ø" + Fmt(dia) + tail;
                }
                double x0 = f.Rooms.Min(r => r.X0) + off.X, x1 = f.Rooms.Max(r => r.X1) + off.X;
                double th = 1.8 * S;
                foreach (DnStack st in stacks)
                {
                    DnPt at = f.World(st.L) + off;
                    List<Tuple<DnPt, int, double>> cands = DnBoard.Around(at, th, new double[] { 2.3 * S, 3.6 * S, 5.2 * S });
                    int bi = board.Place(labels[st], th, cands);
                    DnPt tp; int h;
                    if (bi >= 0) { tp = cands[bi].Item1; h = cands[bi].Item2; }
                    else
                    {
                        // không còn chỗ quanh trục: đặt ra ngoài mép nhà gần hơn, có đường dẫn
                        bool right = x1 - at.X <= at.X - x0;
                        tp = at; h = right ? 0 : 2;
                        bool ok = false;
                        for (int k = 0; k < 16 && !ok; k++)
                        {
                            // Tries 16 vertical shifts in alternating order: 0, −2.4·S, +2.4·S,
                            // −4.8·S, +4.8·S, and so on up to −19.2·S. If none is free, the label
                            // is forced at the stack's height.
                            double dy = (k % 2 == 0 ? 1 : -1) * ((k + 1) / 2) * 2.4 * S;
                            DnPt alt = new DnPt(right ? x1 + 2 * S : x0 - 2 * S, at.Y + dy);
                            if (board.Free(DnBoard.TextBox(labels[st], alt, th, h, 0)))
                            {
                                board.Take(labels[st], alt, th, h, 0);
                                tp = alt; ok = true;
                            }
                        }
                        if (!ok)
                        {
                            tp = new DnPt(right ? x1 + 2 * S : x0 - 2 * S, at.Y);
                            board.Take(labels[st], tp, th, h, 0);
                        }
                    }
                    // A leader is drawn only when the label ends up more than 3·S away. It starts
                    // 1.5·S from the stack and ends 0.4·S short of the text on its aligned side.
                    if (tp.Dist(at) > 3 * S)
                    {
                        DnPt end = tp + new DnPt(h == 2 ? 0.4 * S : h == 0 ? -0.4 * S : 0, 0);
                        Line ln = DnCad.Ln(tr, db, at + (end - at).Unit * (1.5 * S), end, "DN-CHU");
                        DnCad.Put(ln, new string[] { "CHU", sys, f.Name });
                    }
                    DBText t = DnCad.Text(tr, db, labels[st], tp, th, 0, "DN-CHU", h);
                    DnCad.Put(t, new string[] { "CHU", sys, f.Name });
                }
                foreach (DnMark m in marks.Where(x => x.Code == "HG"))
                {
                    string lab = "HG - " + m.Note.ToLowerInvariant();
                    List<Tuple<DnPt, int, double>> cands = DnBoard.Around(m.P + off, th, new double[] { 4.6 * S, 6.5 * S });
                    int bi = board.Place(lab, th, cands);
                    // HG labels that find no free spot are left out.
                    if (bi < 0) continue;
                    DBText t = DnCad.Text(tr, db, lab, cands[bi].Item1, th, 0, "DN-CHU", cands[bi].Item2);
                    DnCad.Put(t, new string[] { "CHU", sys, f.Name });
                }
                // nhãn ống: trên đoạn dài nhất của mỗi ống, ống dài trước
                double pth = 1.6 * S;
                // Longer pipes pick their label spot first. Each label goes on that pipe's longest
                // segment and is skipped when the segment is shorter than 8·S. Example: S=100
                // needs 800.
                foreach (DnPipe p in pipes.Where(x => x.Label != "").OrderByDescending(x => DnGeo.PolyLen(x.Pts)))
                {
                    int seg = 1; double len = 0;
                    for (int k = 1; k < p.Pts.Count; k++)
                    {
                        double l = p.Pts[k].Dist(p.Pts[k - 1]);
                        if (l > len) { len = l; seg = k; }
                    }
                    if (len < 8 * S) continue;
                    List<Tuple<DnPt, int, double>> cands = DnBoard.Along(p.Pts[seg - 1] + off, p.Pts[seg] + off, 1.2 * S);
                    int bi = board.Place(p.Label, pth, cands);
                    if (bi < 0) continue;
                    DBText t = DnCad.Text(tr, db, p.Label, cands[bi].Item1, pth, cands[bi].Item3, "DN-CHU", 1);
                    DnCad.Put(t, new string[] { "CHU", sys, f.Name });
                }
            }
        }

        /// <summary>
        /// Reserves each room's label box, shifted by the copy offset, so generated text avoids
        /// room names.
        /// </summary>
        static DnBoard RoomBoard(DnFloor f, DnPt off)
        {
            DnBoard b = new DnBoard();
            foreach (DnRoom r in f.Rooms)
                if (r.LabelBox != null) b.Add(r.LabelBox[0] + off.X, r.LabelBox[1] + off.Y, r.LabelBox[2] + off.X, r.LabelBox[3] + off.Y);
            return b;
        }

        // chọn tầng: tất cả, hoặc bấm vào mặt bằng từng tầng
        static bool AskFloors(Editor ed, Database db, string msg, out Func<DnFloor, bool> pick)
        {
            pick = null;
            PromptKeywordOptions pko = new PromptKeywordOptions("\n" + msg + " [TatCa/Chon] <TatCa>: ", "TatCa Chon"); pko.AllowNone = true;
            PromptResult kr = ed.GetKeywords(pko);
            if (kr.Status == PromptStatus.Cancel) return false;
            if (kr.Status != PromptStatus.OK || kr.StringResult != "Chon") return true;
            HashSet<string> names = new HashSet<string>();
            List<DnFloor> fl = DnCad.ReadFloors(db, out _);
            List<DnCad.Copy> copies; using (var tr = db.TransactionManager.StartTransaction()) { copies = DnCad.Copies(tr, db); tr.Commit(); }
            while (true)
            {
                PromptPointOptions ppo = new PromptPointOptions("\nBấm vào mặt bằng tầng (Enter: xong): "); ppo.AllowNone = true;
                PromptPointResult pr = ed.GetPoint(ppo);
                if (pr.Status != PromptStatus.OK) break;
                DnPt p = new DnPt(pr.Value.X, pr.Value.Y);
                // A point counts when it lies in a floor's own extents, or in a plan copy's
                // extents shifted by that copy's offset. Picks outside both are reported and
                // ignored.
                DnFloor f = fl.FirstOrDefault(x => p.X >= x.X0 && p.X <= x.X1 && p.Y >= x.Y0 && p.Y <= x.Y1);
                if (f == null)
                {
                    DnCad.Copy c = copies.FirstOrDefault(x => p.X >= x.X0 + x.Dx && p.X <= x.X1 + x.Dx && p.Y >= x.Y0 + x.Dy && p.Y <= x.Y1 + x.Dy);
                    if (c != null) f = fl.FirstOrDefault(x => x.Name == c.Floor);
                }
                if (f == null) ed.WriteMessage("\nKhông thuộc tầng nào."); else { names.Add(f.Name); ed.WriteMessage("\n  + " + f.Name); }
            }
            if (names.Count == 0) return false;
            pick = f => names.Contains(f.Name);
            return true;
        }

        // Trả lời "Lamlai/Huy"; tầng CHƯA có bản vẽ thì tự làm luôn, không hỏi
        static bool AskRedo(Editor ed, string what)
        {
            PromptKeywordOptions o = new PromptKeywordOptions("\n" + what + " đã có. [Lamlai (giữ thiết bị thêm tay)/Huy] <Lamlai>: ", "Lamlai Huy");
            // Enter or Lamlai means redo; Huy or cancel means keep.
            o.AllowNone = true; PromptResult r = ed.GetKeywords(o); return r.Status == PromptStatus.None || r.Status == PromptStatus.OK && r.StringResult == "Lamlai";
        }

        /// <summary>
        /// Reports whether any entity is tagged with this kind in field 0 and this system in field
        /// 1, using its own short transaction.
        /// </summary>
        static bool HasSys(Database db, string sys, string kind)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                bool any = DnCad.Tagged(tr, db).Any(t => t.Item2.Length > 1 && t.Item2[0] == kind && t.Item2[1] == sys);
                tr.Commit();
                return any;
            }
        }

        static void Run(string name, Action<Document, Editor> body)
        {
            // Does nothing without an active document. Any exception shows its message on the
            // command line and goes to the log in full, so a failed command never escapes to
            // AutoCAD.
            Document doc = Doc; if (doc == null) return; Editor ed = doc.Editor;
            try { body(doc, ed); } catch (System.Exception ex) { ed.WriteMessage("\n" + name + ": lỗi " + ex.Message); RibbonUi.Log(name + ": " + ex); }
        }

        /// <summary>
        /// A drawing with no electrical DEV tags is laid out at once; otherwise the user chooses
        /// between redo and cancel.
        /// </summary>
        [CommandMethod("DNBT", CommandFlags.Modal)]
        public void Bt() { Run("DNBT", (doc, ed) => { Func<DnFloor, bool> pk; if (AskFloors(ed, doc.Database, "Bố trí điện cho tầng", out pk) == false) return; bool red = !DnCad.ElecSys.Any(s => HasSys(doc.Database, s, "DEV")) || AskRedo(ed, "Bố trí điện"); ed.WriteMessage("\n" + DoElec(doc, pk, red) + "\nSửa tay (thêm / xóa / dời thiết bị, DNKH) rồi DNDD để đi dây lại; DNSD: sơ đồ nguyên lý + bảng phụ tải."); }); }

        [CommandMethod("DNDD", CommandFlags.Modal)]
        public void Dd() { Run("DNDD", (doc, ed) => { Func<DnFloor, bool> pk; if (AskFloors(ed, doc.Database, "Đi dây lại cho tầng", out pk) == false) return; ed.WriteMessage("\n" + DoRewire(doc, pk)); }); }

        /// <summary>
        /// Asks about redo only when supply pipes are already tagged; drainage (DNTN) follows the
        /// same rule for system "T".
        /// </summary>
        [CommandMethod("DNCN", CommandFlags.Modal)]
        public void Cn() { Run("DNCN", (doc, ed) => { bool red = !HasSys(doc.Database, "C", "ONG") || AskRedo(ed, "Bản vẽ cấp nước"); ed.WriteMessage("\n" + DoWater(doc, "C", red) + "\nDời ký hiệu trục (TC…) rồi chạy lại DNCN để đi ống theo vị trí mới."); }); }

        [CommandMethod("DNTN", CommandFlags.Modal)]
        public void Tn() { Run("DNTN", (doc, ed) => { bool red = !HasSys(doc.Database, "T", "ONG") || AskRedo(ed, "Bản vẽ thoát nước"); ed.WriteMessage("\n" + DoWater(doc, "T", red) + "\nDời ký hiệu trục (TX, TR…) rồi chạy lại DNTN để đi ống theo vị trí mới."); }); }

        // điểm đặt sơ đồ/bảng: bấm 1 điểm, hoặc Enter để tự đặt (theo sơ đồ cùng loại đã có,
        // nếu chưa có thì bên phải các mặt bằng)
        static bool AskAt(Editor ed, Database db, string kind, string what, out Point3d at)
        {
            at = Point3d.Origin;
            double S = Scale(db);
            Point3d? dl = null;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                var ex = DnCad.Tagged(tr, db).Where(t => t.Item2[0] == "SODO" && t.Item2.Length > 1).ToList();
                Func<IEnumerable<Tuple<Entity, string[]>>, double[]> ext = es =>
                {
                    double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                    foreach (var t in es) { try { Extents3d x = t.Item1.GeometricExtents; x0 = Math.Min(x0, x.MinPoint.X); y0 = Math.Min(y0, x.MinPoint.Y); x1 = Math.Max(x1, x.MaxPoint.X); y1 = Math.Max(y1, x.MaxPoint.Y); } catch { } }
                    return x0 < double.MaxValue ? new double[] { x0, y0, x1, y1 } : null;
                };
                var mine = ex.Where(t => t.Item2[1] == kind).ToList();
                var e = ext(mine);
                if (e != null) dl = new Point3d(e[0], e[3] - 12 * S, 0);
                else
                {
                    List<DnCad.Copy> copies = DnCad.Copies(tr, db);
                    if (copies.Count > 0)
                    {
                        double x = copies.Max(c => c.X1 + c.Dx) + 30 * S;
                        double y = copies.Max(c => c.Y1 + c.Dy) - 12 * S;
                        double[] ext2 = ext(ex);
                        if (ext2 != null) y = Math.Min(y, ext2[1] - 70 * S);
                        dl = new Point3d(x, y, 0);
                    }
                }
                tr.Commit();
            }
            // Enter is accepted only when a default point exists. A picked point is converted from
            // the current UCS to world coordinates.
            PromptPointOptions o = new PromptPointOptions("\nĐiểm đặt " + what + (dl != null ? " (Enter: tự đặt)" : "") + ": "); o.AllowNone = dl != null;
            PromptPointResult pr = ed.GetPoint(o);
            if (pr.Status == PromptStatus.OK) { at = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem); return true; }
            if (pr.Status == PromptStatus.None && dl != null) { at = dl.Value; return true; }
            return false;
        }

        [CommandMethod("DNSD", CommandFlags.Modal)]
        public void Sd() { Run("DNSD", (doc, ed) => { Point3d at; if (AskAt(ed, doc.Database, "DIEN", "sơ đồ nguyên lý điện", out at)) ed.WriteMessage("\n" + DnSheet.ElecDiagram(doc, at)); }); }
        [CommandMethod("DNSN", CommandFlags.Modal)]
        public void Sn() { Run("DNSN", (doc, ed) => { Point3d at; if (AskAt(ed, doc.Database, "NUOC", "sơ đồ cấp thoát nước", out at)) ed.WriteMessage("\n" + DnSheet.WaterDiagram(doc, at)); }); }
        [CommandMethod("DNTK", CommandFlags.Modal)]
        public void Tk() { Run("DNTK", (doc, ed) => { Point3d at; if (AskAt(ed, doc.Database, "THONGKE", "bảng thống kê vật tư", out at)) ed.WriteMessage("\n" + DnSheet.Boq(doc, at)); }); }
        [CommandMethod("DNCT", CommandFlags.Modal)]
        public void Ct() { Run("DNCT", (doc, ed) => { Point3d at; if (AskAt(ed, doc.Database, "CHUTHICH", "bảng chú thích ký hiệu", out at)) ed.WriteMessage("\n" + DnSheet.Legend(doc, at)); }); }
        [CommandMethod("DNTM", CommandFlags.Modal)]
        public void Tm() { Run("DNTM", (doc, ed) => { Point3d at; if (AskAt(ed, doc.Database, "TM", "thuyết minh tính toán", out at)) ed.WriteMessage("\n" + DnSheet.Report(doc, at)); }); }

        /// <summary>
        /// Pairs of a command keyword and a symbol code; the keyword list and DNKH's keyword lookup
        /// both come from this table.
        /// </summary>
        static readonly string[][] KhList = new string[][] {
            new string[] {"Den", "DEN_OP"}, new string[] {"Downlight", "DEN_AM"}, new string[] {"Chum", "DEN_CHUM"}, new string[] {"Tha", "DEN_THA"},
            new string[] {"Chongam", "DEN_OPCA"}, new string[] {"Guong", "DEN_GUONG"}, new string[] {"Tuong", "DEN_TUONG"}, new string[] {"Tuyp", "DEN_TUYP"},
            new string[] {"Quattran", "QUAT_TRAN"}, new string[] {"Quathut", "QUAT_HUT"}, new string[] {"CT1", "CT1"}, new string[] {"CT2", "CT2"}, new string[] {"CT3", "CT3"},
            new string[] {"Daochieu", "CT_DAO"}, new string[] {"Daochieu2", "CT2_DAO"}, new string[] {"Ocam", "OC"}, new string[] {"Occao", "OC_CAO"},
            new string[] {"Ocnuoc", "OC_KN"}, new string[] {"Ocrieng", "OC_R"}, new string[] {"Dieuhoa", "DH"}, new string[] {"Binhnl", "BNL"}, new string[] {"Tudien", "TD"}
        };

        [CommandMethod("DNKH", CommandFlags.Modal)]
        public void Kh() { Run("DNKH", (doc, ed) =>
        {
            Database db = doc.Database;
            string err; List<DnFloor> fl = DnCad.ReadFloors(db, out err);
            if (fl.Count == 0) { ed.WriteMessage("\n" + err); return; }
            string last = UiMem.Get("dn_kh");
            if (!KhList.Any(k => k[0] == last)) last = "Ocam";
            PromptKeywordOptions pko = new PromptKeywordOptions("\nKý hiệu [" + string.Join("/", KhList.Select(k => k[0])) + "] <" + last + ">: ", string.Join(" ", KhList.Select(k => k[0]))); pko.AllowNone = true;
            PromptResult kr = ed.GetKeywords(pko);
            if (kr.Status == PromptStatus.Cancel) return;
            string kw = kr.Status == PromptStatus.OK ? kr.StringResult : last; UiMem.Set("dn_kh", kw);
            Trace("DNKH " + kr.Status + " " + kw);
            string code = KhList.First(k => k[0] == kw)[1];
            // The downlight code becomes DEN_AM90 when the Downlight option is 90.
            if (code == "DEN_AM" && Opt.Downlight == 90) code = "DEN_AM90";
            DnSym sym = DnSym.Of(code);
            double S = Scale(db);
            int ins = 0;
            string label = "";
            double P = sym.P, H = sym.H;
            bool ded = false;
            // OC_R asks for an appliance name, default "Thiết bị". Its Pw and H come from fixed
            // values instead of the symbol defaults, and it is flagged dedicated.
            if (code == "OC_R")
            {
                PromptResult pr = ed.GetString(new PromptStringOptions("\nThiết bị dùng ổ riêng (vd. Bếp từ, Lò nướng) <Thiết bị>: ") { AllowSpaces = true });
                label = pr.Status == PromptStatus.OK && pr.StringResult.Trim() != "" ? pr.StringResult.Trim() : "Thiết bị";
                P = 2000; H = 600; ded = true;
            }
            if (code == "DH") label = "ĐH 12000BTU";
            if (code == "BNL") { label = "BNL 30L"; ded = true; }
            while (true)
            {
                PromptPointOptions ppo = new PromptPointOptions("\nĐiểm đặt " + sym.Name.ToLowerInvariant() + " trên mặt bằng điện (Enter: xong): "); ppo.AllowNone = true;
                PromptPointResult pr = ed.GetPoint(ppo);
                Trace("DNKH diem " + pr.Status);
                if (pr.Status != PromptStatus.OK) break;
                Point3d p0 = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                DnPt q = new DnPt(p0.X, p0.Y);
                // Each insert has its own lock and transaction, so earlier symbols stay committed
                // if a later pick fails.
                using (DocumentLock lk = doc.LockDocument())
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    DnCad.Prepare(tr, db);
                    var copies = DnCad.Copies(tr, db);
                    // Only electrical plan copies are searched. A point outside all of them gets a
                    // message and the loop waits for the next pick.
                    DnCad.Copy cp = copies.FirstOrDefault(c => DnCad.IsElec(c.Sys) && q.X >= c.X0 + c.Dx && q.X <= c.X1 + c.Dx && q.Y >= c.Y0 + c.Dy && q.Y <= c.Y1 + c.Dy);
                    DnFloor f = cp != null ? fl.FirstOrDefault(x => x.Name == cp.Floor) : null;
                    if (f == null) { ed.WriteMessage("\nĐiểm không nằm trên mặt bằng điện (chiếu sáng / ổ cắm / điều hòa — DNBT tạo mặt bằng nền)."); tr.Commit(); continue; }
                    DnPt P0 = new DnPt(q.X - cp.Dx, q.Y - cp.Dy);
                    int ri = f.RoomAt(P0);
                    double rot = 0; DnPt sp;
                    // Wall symbols are snapped to a wall of the room they fall in and take that
                    // wall's rotation; other symbols keep rotation 0.
                    if (sym.Wall && ri >= 0 && DnElec.SnapWall(f, ri, P0, out sp, out rot)) P0 = sp;
                    DnDev d = new DnDev { Code = code, P = P0, Rot = rot, Room = ri, RoomName = ri >= 0 ? f.Rooms[ri].Name : "",
                        Auto = false, Pw = P, H = H, Note = label, Dedicated = ded, Key = "M" + DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture) };
                    if (code == "TD") d.Note = "TĐ-" + f.Code;
                    d.Plan = cp.Sys;
                    // Fresh boards are built for this one insert, so its label avoids room labels
                    // and the new symbol but not other text already drawn.
                    DrawDevs(tr, db, f, copies, new List<DnDev> { d }, S, copies.Any(c => c.Sys == "A"), ElecBoards(f, copies));
                    tr.Commit(); ins++;
                }
            }
            if (ins > 0) ed.WriteMessage("\nĐã chèn " + ins + " ký hiệu. DNDD để chia lộ + đi dây lại.");
        }); }

        [CommandMethod("DNNEN", CommandFlags.Modal)]
        public void Nen() { Run("DNNEN", (doc, ed) => ed.WriteMessage("\n" + DoBackground(doc))); }

        /// <summary>
        /// Brings every plan copy up to date with the current architecture, passing true as the
        /// last argument. Systems that already have copies are refreshed; when none exist, lighting
        /// and socket copies are made. The count is floor-and-system pairs processed.
        /// </summary>
        internal static string DoBackground(Document doc)
        {
            Database db = doc.Database;
            string err; List<DnFloor> floors = DnCad.ReadFloors(db, out err);
            if (floors.Count == 0) return err;
            int made = 0; double S = Scale(db);
            using (DocumentLock lk = doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                DnCad.Prepare(tr, db);
                List<DnCad.Copy> copies = DnCad.Copies(tr, db);
                List<string> sys = copies.Select(c => c.Sys).Distinct().ToList();
                if (sys.Count == 0) { sys.Add("L"); sys.Add("O"); }
                foreach (string s in sys) foreach (DnFloor f in floors) { DnCad.EnsureCopy(tr, db, f, s, copies, S, true); made++; }
                tr.Commit();
            }
            return "Đã cập nhật " + made + " mặt bằng nền theo kiến trúc hiện tại.";
        }

        // ---------------- hàm Lisp vnm-dn ----------------
        // vnm-dn "BT"|"DD"|"CN"|"TN"|… → chuỗi tóm tắt (dòng " ! " = ghi chú cần xem)
        [LispFunction("vnm-dn")]
        public object Lisp(ResultBuffer args)
        {
            try
            {
                // Without a valid licence status every Lisp call returns only a message.
                if (Lic.Status(false).Ok == false) return "Dalmerix chưa có bản quyền.";
                TypedValue[] a = args == null ? new TypedValue[0] : args.AsArray();
                // S and D read arguments by position. A missing argument gives "" or 0, so a bare
                // call such as ("SD") places at the origin.
                Document doc = Doc; Func<int, string> S = i => i < a.Length ? Convert.ToString(a[i].Value, CultureInfo.InvariantCulture) : "";
                Func<int, double> D = i => i < a.Length ? Convert.ToDouble(a[i].Value, CultureInfo.InvariantCulture) : 0;
                switch (S(0).ToUpperInvariant())
                {
                    // BT redoes unless the second argument is the string "0", and always uses all
                    // floors.
                    case "BT": { Func<DnFloor, bool> pk = null; return DoElec(doc, pk, a.Length < 2 || S(1) != "0"); }
                    case "DD": return DoRewire(doc, null);
                    case "CN": return DoWater(doc, "C", true);
                    case "TN": return DoWater(doc, "T", true);
                    case "NEN": return DoBackground(doc);
                    case "SD": return DnSheet.ElecDiagram(doc, new Point3d(D(1), D(2), 0));
                    case "SN": return DnSheet.WaterDiagram(doc, new Point3d(D(1), D(2), 0));
                    case "TK": return DnSheet.Boq(doc, new Point3d(D(1), D(2), 0));
                    case "CT": return DnSheet.Legend(doc, new Point3d(D(1), D(2), 0));
                    case "TM": return DnSheet.Report(doc, new Point3d(D(1), D(2), 0));
                    case "OPT": UiMem.Set("dn_opt", S(1)); return Opt.Save();
                    case "TRACE": UiMem.Set("dn_trace", S(1)); return S(1);
                    // Converts a floor-local point (arguments 3 and 4) to drawing coordinates on
                    // the given system and floor's copy. The result is a Lisp point list, or nil
                    // when no such copy exists.
                    case "AT":
                    {
                        Database db = doc.Database;
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            DnCad.Copy c = DnCad.Copies(tr, db).FirstOrDefault(x => x.Sys == S(1) && x.Floor == S(2));
                            tr.Commit();
                            return c == null ? null : new ResultBuffer(new TypedValue[] { new TypedValue((int)LispDataType.ListBegin),
                                new TypedValue((int)LispDataType.Double, D(3) + c.Dx), new TypedValue((int)LispDataType.Double, D(4) + c.Dy),
                                new TypedValue((int)LispDataType.ListEnd) });
                        }
                    }
                    case "DEVS":
                    {
                        Database db = doc.Database;
                        string err; List<DnFloor> fl = DnCad.ReadFloors(db, out err);
                        DnFloor f = fl.FirstOrDefault(x => x.Name == S(1));
                        if (f == null) return err;
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            List<DnDev> devs = ReadDevs(tr, db, f, DnCad.Copies(tr, db));
                            tr.Commit();
                            // One entry per device: code, position, circuit and plan, with "*"
                            // marking a hand-placed device.
                            return string.Join(" ", devs.Select(d => d.Code + "@" + d.P + ":" + d.Circuit + ":" + d.Plan + (d.Auto ? "" : "*")));
                        }
                    }
                    case "PROBE": return Probe(doc, S(1));
                    case "COUNT": return Count(doc);
                    case "WIN":
                    {
                        // khung các mặt bằng và sơ đồ → file
                        Database db = doc.Database;
                        var rows = new List<string>();
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            // Writes one tab-separated row per plan copy, with its shifted
                            // extents. A row for each diagram kind tagged SODO follows if its
                            // extents have positive width. The file path is argument 1.
                            foreach (DnCad.Copy c in DnCad.Copies(tr, db).OrderBy(c => DnCad.SysOrder(c.Sys)).ThenBy(c => c.X0))
                                rows.Add(c.Sys + "_" + DnText.Plain(c.Floor).Replace(' ', '_') + "\t" + Fmt(c.X0 + c.Dx) + "\t" + Fmt(c.Y0 + c.Dy) + "\t" + Fmt(c.X1 + c.Dx) + "\t" + Fmt(c.Y1 + c.Dy));
                            foreach (var g in DnCad.Tagged(tr, db).Where(t => t.Item2[0] == "SODO" && t.Item2.Length > 1).GroupBy(t => t.Item2[1]))
                            {
                                double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
                                foreach (var t in g) { try { Extents3d e = t.Item1.GeometricExtents; x0 = Math.Min(x0, e.MinPoint.X); y0 = Math.Min(y0, e.MinPoint.Y); x1 = Math.Max(x1, e.MaxPoint.X); y1 = Math.Max(y1, e.MaxPoint.Y); } catch { } }
                                if (x1 > x0) rows.Add("S_" + g.Key + "\t" + Fmt(x0) + "\t" + Fmt(y0) + "\t" + Fmt(x1) + "\t" + Fmt(y1));
                            }
                            tr.Commit();
                        }
                        System.IO.File.WriteAllLines(S(1), rows);
                        return rows.Count + " khung";
                    }
                    case "MOVE": return MoveTagged(doc, S(1), D(2), D(3));
                    case "ERASE": return EraseTagged(doc, S(1));
                    default: return "Lệnh vnm-dn không rõ: " + S(0);
                }
            }
            catch (System.Exception ex) { RibbonUi.Log("vnm-dn: " + ex); return "LỖI: " + ex.Message; }
        }

        /// <summary>
        /// Dumps floors, rooms, doors and items as plain text to path when path is non-empty, and
        /// returns the floor count.
        /// </summary>
        static string Probe(Document doc, string path)
        {
            string err; List<DnFloor> fl = DnCad.ReadFloors(doc.Database, out err);
            StringBuilder sb = new StringBuilder();
            if (fl.Count == 0) sb.AppendLine("KHONG CO TANG: " + err);
            foreach (DnFloor f in fl)
            {
                sb.AppendLine("TANG " + f.Name + " elev " + Fmt(f.Elev) + " H " + Fmt(f.H) + " goc " + Fmt(f.Ox) + "," + Fmt(f.Oy) + " vung " + Fmt(f.X0) + "," + Fmt(f.Y0) + " " + Fmt(f.X1) + "," + Fmt(f.Y1));
                foreach (DnRoom r in f.Rooms) sb.AppendLine("  PHONG " + r.Id + " " + r.Name + " [" + r.Kind + "] " + r.Area.ToString("0.00", CultureInfo.InvariantCulture) + " m2 dinh " + r.Poly.Count + " khung " + Fmt(r.X0) + "," + Fmt(r.Y0) + " " + Fmt(r.X1) + "," + Fmt(r.Y1) + " pts " + string.Join(";", r.Poly.Select(p => p.ToString())));
                foreach (DnDoor d in f.Doors) sb.AppendLine("  CUA " + (d.Window ? "so " : "di ") + d.Name + " A " + d.A + " B " + d.B + " W " + Fmt(d.W) + " T " + Fmt(d.T) + " phong " + d.RoomP + "/" + d.RoomN + " mo " + d.N + " banle " + d.Hinge + (d.Main ? " CHINH" : ""));
                foreach (DnItem it in f.Items) sb.AppendLine("  TB " + it.Type + " (" + it.Name + ") tam " + it.C + " lung " + it.Back.X.ToString("0.00", CultureInfo.InvariantCulture) + "," + it.Back.Y.ToString("0.00", CultureInfo.InvariantCulture) + " " + Fmt(it.W) + "x" + Fmt(it.D) + " phong " + it.Room);
            }
            if (path != "") System.IO.File.WriteAllText(path, sb.ToString());
            return fl.Count + " tang";
        }

        static string Count(Document doc)
        {
            Database db = doc.Database;
            SortedDictionary<string, int> c = new SortedDictionary<string, int>(StringComparer.Ordinal);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var t in DnCad.Tagged(tr, db))
                {
                    string[] a = t.Item2;
                    // Keys are the tag kind and system, plus the code field for DEV, ONG and MARK
                    // (field 3) or TRUC (field 4). The ordinal SortedDictionary gives a stable
                    // order in the output.
                    string k = a[0] + ":" + (a.Length > 1 ? a[1] : "") + (a[0] == "DEV" && a.Length > 3 ? ":" + a[3] : "") + (a[0] == "ONG" && a.Length > 3 ? ":" + a[3] : "")
                        + (a[0] == "MARK" && a.Length > 3 ? ":" + a[3] : "") + (a[0] == "TRUC" && a.Length > 4 ? ":" + a[4] : "");
                    int n; c.TryGetValue(k, out n); c[k] = n + 1;
                }
                tr.Commit();
            }
            return string.Join(" ", c.Select(kv => kv.Key + "=" + kv.Value));
        }

        // dời thiết bị (theo mã hoặc khóa) hoặc ký hiệu trục (theo mã); trả về số đối tượng đã dời
        static string MoveTagged(Document doc, string code, double dx, double dy)
        {
            Database db = doc.Database; int n = 0;
            using (DocumentLock lk = doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // ToList takes a snapshot before any entity is opened for write and moved.
                foreach (var t in DnCad.Tagged(tr, db).ToList())
                {
                    string[] a = t.Item2;
                    // Devices match by code or key; stacks only by code.
                    bool hit = (a[0] == "DEV" && a.Length > 4 && (a[3] == code || a[4] == code)) || (a[0] == "TRUC" && a.Length > 3 && a[3] == code);
                    if (!hit) continue;
                    t.Item1.UpgradeOpen(); t.Item1.TransformBy(Matrix3d.Displacement(new Vector3d(dx, dy, 0))); n++;
                    // Only the first matching device moves, while every matching stack moves, so a
                    // stack shown on several floors moves together.
                    if (a[0] == "DEV") break;
                }
                tr.Commit();
            }
            return "doi " + n;
        }

        static string EraseTagged(Document doc, string code)
        {
            Database db = doc.Database;
            int n;
            using (DocumentLock lk = doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Devices are erased by key (field 4) only; the returned count is whatever
                // EraseWhere reports.
                n = DnCad.EraseWhere(tr, db, a => a[0] == "DEV" && a.Length > 4 && a[4] == code);
                tr.Commit();
            }
            return "xoa " + n;
        }
    }
}
