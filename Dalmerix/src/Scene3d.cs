/*
 * Turns a generated floor plan and its free-drawn elements into one JSON string for a 3D viewer.
 * The Build overloads all end in the last one. That overload settles the look settings, then
 * writes the top-level dimensions. For each floor it writes the cells, the wall pieces cut around
 * openings and caps, openings, columns, front steps, stairs, furniture and free elements. Roof,
 * structure and library sections follow. While the floors are written, used material and component
 * ids are collected into two sets, so LibJson must run after the floor loop. All output goes
 * through the small writer J, which places commas with a stack of first-item flags.
 */
namespace TorvoLia {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Globalization;
    /// <summary>Dựng JSON cảnh 3D cho viewer.
    /// JSON tự viết (System.Text.Json không có sẵn trên .NET Framework).
    /// Số ghi theo CultureInfo.InvariantCulture (dấu chấm thập phân).</summary>
    public static class Scene3d {
        /// <summary>
        /// Every number goes through this culture, so decimals always use a dot whatever the
        /// machine's locale.
        /// </summary>
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        /// <summary>
        /// Streaming JSON writer. Open and Close must be called in balanced pairs. Close pops the
        /// flag without checking that the bracket matches the one opened, and Key writes its name
        /// unescaped, unlike Str.
        /// </summary>
        class J {
            readonly StringBuilder sb = new StringBuilder();
            readonly Stack<bool> first = new Stack<bool>();
            bool afterKey;
            /// <summary>
            /// Right after a key no comma is written and the key flag is cleared. Inside a
            /// container, every value but the first gets a leading comma, and the top flag is then
            /// set to "not first". With an empty stack nothing is written.
            /// </summary>
            void Sep() { if (afterKey) { afterKey = false; return; } if (first.Count > 0) { if (!first.Peek()) sb.Append(','); first.Pop(); first.Push(false); } }
            public J Open(char c) { Sep(); sb.Append(c); first.Push(true); return this; }
            public J Close(char c) { sb.Append(c); first.Pop(); return this; }
            public J Key(string k) { Sep(); sb.Append('"').Append(k).Append("\":"); afterKey = true; return this; }
            /// <summary>
            /// Values within 1e-6 of a whole number are written with no decimals, and others with
            /// up to three, dropping trailing zeros: 2.9999999 gives "3", 12.34567 gives "12.346",
            /// 0.5 gives "0.5".
            /// </summary>
            public J Num(double v) { Sep(); sb.Append(Math.Abs(v - Math.Round(v)) < 1e-6 ? Math.Round(v).ToString("0", CI) : v.ToString("0.###", CI)); return this; }
            /// <summary>
            /// Flags are written as 1 or 0, not true or false, so the viewer reads them as numbers.
            /// </summary>
            public J Bool(bool v) { Sep(); sb.Append(v ? "1" : "0"); return this; }
            public J Null() { Sep(); sb.Append("null"); return this; }
            public J Str(string s) { Sep(); sb.Append('"'); foreach (char c in (s ?? "")) { if (c == '"' || c == '\\') sb.Append('\\').Append(c); else if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c); } sb.Append('"'); return this; }
            public override string ToString() { return sb.ToString(); }
        }
        /// <summary>
        /// Returns, for each wall, the solid pieces left after cutting out openings. Each piece is
        /// eight numbers: x0, y0, x1, y1, z0, z1, exterior flag, low flag. The coordinate along the
        /// wall is replaced by the piece span, and the cross coordinates are kept from the wall.
        /// </summary>
        static List<double[]> WallPieces(PgFloor fl) {
            List<double[]> r = new List<double[]>();
            foreach (PgWall w in fl.Walls) {
                bool ax = w.AlongX;
                // a0..a1 is the wall extent along its axis, and mid is the centreline coordinate
                // across it.
                double a0 = ax ? w.X0 : w.Y0, a1 = ax ? w.X1 : w.Y1, mid = ax ? (w.Y0 + w.Y1) / 2 : (w.X0 + w.X1) / 2;
                // Low walls stop at 1100 whatever the floor height.
                double a = w.Low ? 1100 : fl.Height;
                // An opening belongs to this wall when it has the same orientation and its centre
                // lies within half the wall thickness plus 30 of the centreline. Its span is
                // clipped to the wall, and clipped spans of 10 or less are dropped, which also
                // removes openings lying past the wall ends. Example: wall 0..3000, opening at
                // 2900 with width 400 gives span 2700..3000.
                List<Tuple<PgOpen, double, double>> bs = fl.Opens.Select(q => q.AlongX == ax && Math.Abs((ax ? q.Y : q.X) - mid) <= w.T / 2 + 30
                    ? new Tuple<PgOpen, double, double>(q, Math.Max(a0, (ax ? q.X : q.Y) - q.Width / 2), Math.Min(a1, (ax ? q.X : q.Y) + q.Width / 2))
                    : null).Where(t => t != null && t.Item3 - t.Item2 > 10).OrderBy(t => t.Item2).ToList();
                // Pieces shorter than 1 in length or height are discarded, so zero-height cuts
                // such as the part under a door with sill 0 vanish.
                Action<double, double, double, double> put = (s0, s1, z0, z1) => {
                    if (s1 - s0 < 1 || z1 - z0 < 1) return;
                    r.Add(ax ? new[] { s0, w.Y0, s1, w.Y1, z0, z1, w.Ext ? 1d : 0, w.Low ? 1d : 0 }
                        : new[] { w.X0, s0, w.X1, s1, z0, z1, w.Ext ? 1d : 0, w.Low ? 1d : 0 });
                };
                // Cắt mảnh theo Cap: đoạn bị che chỉ dựng tới cao độ Cap.
                Action<double, double, double, double> seg = (s0, s1, z0, z1) => {
                    // Cap entries are read as [start, end, height] along the wall axis. Covered
                    // stretches are topped at min(z1, height), gaps between them keep full height,
                    // and rs is the cursor past the last covered stretch. Example: 0..1000 with
                    // cap [200, 500, 800] and z 0..3000 gives 0..200 full, 200..500 up to 800,
                    // 500..1000 full.
                    if (w.Cap == null) { put(s0, s1, z0, z1); return; }
                    double rs = s0;
                    foreach (double[] cp in w.Cap.Where(c => c[1] > s0 && c[0] < s1).OrderBy(c => c[0])) {
                        double o0 = Math.Max(s0, cp[0]), o1 = Math.Min(s1, cp[1]);
                        put(rs, o0, z0, z1);
                        put(o0, o1, z0, Math.Min(z1, cp[2]));
                        rs = Math.Max(rs, o1);
                    }
                    put(rs, s1, z0, z1);
                };
                // cur walks along the wall. Each opening yields a full piece before it, a piece
                // below the sill and a piece above the head. h0 and the max on cur keep
                // overlapping openings from building the same stretch twice.
                double cur = a0;
                foreach (Tuple<PgOpen, double, double> t in bs) {
                    PgOpen q = t.Item1;
                    seg(cur, t.Item2, 0, a);
                    // A negative sill counts as 0, and the head is measured from the clamped sill.
                    // Example: sill 900, height 1200, wall height 3200 gives 0..900 below and
                    // 2100..3200 above.
                    double h0 = Math.Max(cur, t.Item2), sill = Math.Max(0, q.Sill), top = sill + q.Height;
                    seg(h0, t.Item3, 0, Math.Min(a, sill));
                    seg(h0, t.Item3, Math.Max(0, top), a);
                    cur = Math.Max(cur, t.Item3);
                }
                // Closes the wall with the stretch after the last opening, or the whole wall when
                // it has none.
                seg(cur, a1, 0, a);
            }
            return r;
        }
        /// <summary>
        /// Short overloads fill in defaults: front steps on, ground level -450, no facade.
        /// </summary>
        public static string Build(PgFree e, PgPlan p, string name, string saved) { return Build(e, p, name, saved, true, -450); }
        public static string Build(PgFree e, PgPlan p, string name, string saved, bool steps, double ground) {
            return Build(e, p, name, saved, steps, ground, "");
        }
        /// <summary>
        /// Facade is put in the dictionary only when non-empty. An empty dictionary lets the full
        /// overload fall back to the document look.
        /// </summary>
        public static string Build(PgFree e, PgPlan p, string name, string saved, bool steps, double ground, string facade) {
            Dictionary<string, string> d = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(facade)) d["facade"] = facade;
            return Build(e, p, name, saved, steps, ground, d);
        }
        public static string Build(PgFree e, PgPlan p, string name, string saved, bool steps, double ground, IDictionary<string, string> look) {
            // Không truyền look → lấy từ e.Doc.Look.
            if ((look == null || look.Count == 0) && e.Doc != null && e.Doc.Look != null && !e.Doc.Look.IsEmpty) {
                var dAll = new Dictionary<string, string>();
                MbLook.ToExtra(e.Doc.Look, dAll);
                look = dAll;
            }
            string facade;
            // A missing facade entry is written as an empty string.
            if (look == null || !look.TryGetValue("facade", out facade)) facade = "";
            PgOpt o = e.O;
            J j = new J().Open('{');
            j.Key("name").Str(name);
            j.Key("saved").Str(saved);
            j.Key("W").Num(o.W);
            j.Key("D").Num(o.D);
            j.Key("To").Num(o.To);
            j.Key("Ti").Num(o.Ti);
            j.Key("style").Num(o.Style);
            j.Key("facade").Str(facade ?? "");
            j.Key("look").Open('{');
            if (look != null) {
                // Only these five look keys are copied into "look", and empty values are left out.
                // Any other entries are ignored here.
                foreach (string k in new[] { "facade", "fstyle", "rail", "srail", "fcolor" }) {
                    string lv;
                    if (((IDictionary<string, string>)look).TryGetValue(k, out lv) && !string.IsNullOrEmpty(lv))
                        j.Key(k).Str(lv);
                }
            }
            j.Close('}');
            // Materials always come from the document look, even when the caller passed its own
            // look dictionary, and the key is omitted when there are none.
            MbLook lk = (e.Doc != null) ? e.Doc.Look : null;
            if (lk != null && lk.Materials != null && lk.Materials.Count > 0) {
                j.Key("materials").Open('{');
                foreach (KeyValuePair<string, string> m in lk.Materials) j.Key(m.Key).Str(m.Value ?? "");
                j.Close('}');
            }
            j.Key("floors").Open('[');
            // Filled by ElemJson for every floor and read once by LibJson after the loop.
            HashSet<string> uMats = new HashSet<string>(), uComps = new HashSet<string>();
            for (int li = 0; li < p.Floors.Count; li++) {
                PgFloor fl = p.Floors[li];
                // The tum flag is taken from the options level at the same index. Floors past the
                // end of Levels get false.
                bool tum = li < o.Levels.Count && o.Levels[li].Tum;
                j.Open('{');
                j.Key("lv").Num(fl.Level);
                j.Key("title").Str(fl.Title);
                j.Key("tum").Bool(tum);
                j.Key("z").Num(PlanGen.FreeFloorZ(e, li));
                j.Key("h").Num(fl.Height);
                j.Key("cells").Open('[');
                foreach (PgCell c in fl.Cells) {
                    j.Open('[');
                    // Cell row: kind, name, the X0..Y1 rectangle, the NX0..NY1 rectangle, air
                    // flag, and area plus extra rounded to one decimal.
                    j.Str(c.Kind).Str(c.Name ?? "").Num(c.X0).Num(c.Y0).Num(c.X1).Num(c.Y1)
                     .Num(c.NX0).Num(c.NY0).Num(c.NX1).Num(c.NY1).Bool(c.Air).Num(Math.Round(c.Area + c.Extra, 1));
                    j.Close(']');
                }
                j.Close(']');
                j.Key("walls").Open('[');
                foreach (double[] w in WallPieces(fl)) { j.Open('['); foreach (double v in w) j.Num(v); j.Close(']'); }
                j.Close(']');
                j.Key("opens").Open('[');
                foreach (PgOpen q in fl.Opens) {
                    j.Open('[');
                    // Opening row: kind, position, orientation, width, sill, height, wall
                    // thickness, Into, Hinge, then null. In ElemJson rows that slot holds the
                    // angle, so both kinds of opening rows line up. Leaf segments, style, model
                    // and leaf count follow.
                    j.Str(q.Kind).Num(q.X).Num(q.Y).Bool(q.AlongX).Num(q.Width).Num(q.Sill)
                     .Num(q.Height).Num(q.WallT).Num(q.Into).Num(q.Hinge).Null();
                    j.Open('[');
                    foreach (double[] leaf in PlanGen.OpenLeafSegs(q)) {
                        j.Open('[');
                        j.Num(leaf[0]).Num(leaf[1]).Num(leaf[2]);
                        j.Close(']');
                    }
                    j.Close(']');
                    j.Str(PlanGen.OpenStyle(q)).Str(q.Model ?? "").Num(PlanGen.OpenLeaves(q));
                    j.Close(']');
                }
                j.Close(']');
                j.Key("cols").Open('[');
                foreach (PgCol c in fl.Cols) { j.Open('['); j.Num(c.X0).Num(c.Y0).Num(c.X1).Num(c.Y1); j.Close(']'); }
                j.Close(']');
                // Bậc bên ngoài chỉ dựng ở tầng 1.
                j.Key("steps").Open('[');
                // Only the first floor can get front steps, and only when steps is on and
                // FreeFrontSteps returns true. The row is count, rectangle and ground level;
                // otherwise the array stays empty.
                if (li == 0 && steps && PlanGen.FreeFrontSteps(p, ground, out int nn, out double fx0, out double fy0, out double fx1, out double fy1))
                { j.Open('['); j.Num(nn).Num(fx0).Num(fy0).Num(fx1).Num(fy1).Num(ground); j.Close(']'); }
                j.Close(']');
                j.Key("stairs").Open('[');
                // Stair boxes narrower than 50 in either direction are skipped. The remaining
                // boxes are paired by index with the floor's single Stair first and then its
                // Stairs list, and surplus boxes get a null plan. The last floor is passed up =
                // false.
                List<PgBox> sts = e.Floors[li].Boxes.Where(b => b.IsStair && b.X1 - b.X0 >= 50 && b.Y1 - b.Y0 >= 50).ToList();
                List<PgStair> sps = ((fl.Stair != null ? new[] { fl.Stair } : new PgStair[0]).Concat(fl.Stairs)).ToList();
                for (int i = 0; i < sts.Count; i++) StairJson(j, sts[i], o, fl.Height,
                    i < sps.Count ? sps[i] : null, li < p.Floors.Count - 1);
                j.Close(']');
                j.Key("furn").Open('[');
                // Cell furniture is placed inside the cell's NX0..NY1 rectangle by PlanFurn.Place,
                // which yields centre, rotation and footprint.
                foreach (PgCell c in fl.Cells.Where(x => x.Furn != null)) {
                    foreach (PgFurn f in c.Furn) {
                        PlanFurn.Place(f, c.NX0, c.NY0, c.NX1, c.NY1,
                            out double lcx, out double lcy, out int lrot, out double lw, out double ld);
                        FurnEntry(j, f, lcx, lcy, lw, ld, lrot);
                    }
                }
                // Nội thất tự do (kind FURN).
                if (e.Floors[li].Elems != null) foreach (PgElem fu in e.Floors[li].Elems.Where(q => q.Kind == "FURN" && q.Furn != null && q.Pts.Count > 0)) {
                    // Free furniture sits at its first point. At 90 or 270 degrees width and depth
                    // are swapped so the two extents follow the rotated footprint: W 2000 and D
                    // 900 at 90 become 900 by 2000.
                    int rot = ElemGeo.FurnRot(fu);
                    bool sw = (rot == 90 || rot == 270);
                    FurnEntry(j, fu.Furn, fu.Pts[0][0], fu.Pts[0][1], sw ? fu.Furn.D : fu.Furn.W, sw ? fu.Furn.W : fu.Furn.D, rot);
                }
                j.Close(']');
                // Writes the "elems" key only when this floor has free elements, and adds their
                // materials and components to the shared sets.
                ElemJson(j, e, li, fl, uMats, uComps);
                j.Close('}');
            }
            j.Close(']');
            // After the floor array: roof keys, then "struct" and "lib", each written only when
            // there is something to put in it.
            RoofJson(j, e, p);
            StructJson(j, e);
            LibJson(j, e, uMats, uComps);
            j.Close('}');
            return j.ToString();
        }
        /// <summary>Mục nội thất 1 đồ đặt: tên, tâm, bề rộng × độ sâu, xoay,
        /// block, khối dựng và mẫu 3D kèm tỉ lệ.</summary>
        static void FurnEntry(J j, PgFurn f, double cx, double cy, double fx, double fy, int rot) {
            j.Open('[');
            j.Str(f.Type).Str(f.Label ?? f.Type).Num(cx).Num(cy).Num(fx).Num(fy).Num(rot)
             .Str(f.Block ?? "").Str(f.State ?? "");
            j.Open('[');
            // Each solid is written as z range, colour and its rings, with ring coordinates
            // rounded to whole units.
            List<PlanSymSolid> sym = PlanSym.Solids(f, cx, cy, rot);
            if (sym != null) foreach (PlanSymSolid s in sym) {
                j.Open('[').Num(s.Z0).Num(s.Z1).Str(s.Color ?? "").Open('[');
                foreach (double[] ring in s.Rings) {
                    j.Open('[');
                    foreach (double v in ring) j.Num(Math.Round(v));
                    j.Close(']');
                }
                j.Close(']').Close(']');
            }
            j.Close(']');
            PlanSymSample ss = PlanSym.Pick(f);
            // Scale is furniture size over sample size, rounded to four decimals: W 1800 over a
            // sample W of 1600 gives 1.125. With no sample the model id is empty and both scales
            // are 1.
            if (ss != null) j.Str(ss.ModelId).Num(Math.Round(f.W / ss.W, 4)).Num(Math.Round(f.D / ss.D, 4));
            else j.Str("").Num(1).Num(1);
            j.Close(']');
        }
        /// <summary>
        /// The current roof choice goes under "roof", and every other kind and gable pairing under
        /// "roofAlt". Each list is computed afresh, drawn roofs included.
        /// </summary>
        static void RoofJson(J j, PgFree e, PgPlan p) {
            PgOpt o = e.O;
            j.Key("roofKind").Num(o != null ? o.Roof : 0);
            j.Key("roofGable").Bool(o != null && o.RoofGable);
            j.Key("roof"); RoofList(j, e, p, o != null ? o.Roof : 0, o != null && o.RoofGable);
            // Các phương án mái khác: "kind-gable".
            j.Key("roofAlt").Open('{');
            // Produces keys 1-0, 1-1, 2-0, 2-1 and 3-0. Kind 3 gets no gable variant, matching the
            // rule that kind 3 is never gabled.
            for (int k = 1; k <= 3; k++) for (int g = 0; g <= (k < 3 ? 1 : 0); g++) {
                j.Key(k + "-" + g); RoofList(j, e, p, k, g == 1);
            }
            j.Close('}');
        }
        /// <summary>Danh sách mái: trước hết các mái tự vẽ (ROOF) của từng tầng;
        /// mái tự động theo footprint chỉ dựng khi tầng mái chưa có mái tự vẽ.</summary>
        static void RoofList(J j, PgFree e, PgPlan p, int kind, bool gable) {
            PgOpt o = e.O;
            j.Open('[');
            // Holds the floors where at least one drawn roof produced faces, so the automatic roof
            // for such a floor is skipped.
            HashSet<int> own = new HashSet<int>();
            if (o != null) {
                // Bounded by both floor lists, since element floors and plan floors are indexed
                // together.
                for (int li = 0; li < e.Floors.Count && li < p.Floors.Count; li++)
                    if (e.Floors[li].Elems != null && e.Floors[li].Elems.Any(q => q.Kind == "ROOF")) {
                        ElemOut fo = ElemGeo.Build(e, li, p.Floors[li]);
                        double bz = PlanGen.FreeFloorZ(e, li);
                        foreach (ElemRoofOut ro in fo.Roofs) {
                            RoofIn rr = RoofIn.Default(ro.Kind);
                            rr.Wall = ro.Poly.Select(q => new RP(q[0], q[1])).ToList();
                            rr.Gable = ro.Gable && ro.Kind != 3;
                            // A drawn roof's wall-top height is the floor base height plus the
                            // element's own z.
                            rr.ZWall = bz + ro.Z;
                            // Kind 4 takes the fall direction from the element, and gets NoWalls
                            // exactly when the element is not gabled.
                            if (ro.Kind == 4) { rr.ShedFall = new RP(ro.FallX, ro.FallY); rr.NoWalls = !ro.Gable; }
                            // Pitch and overhang replace the kind defaults only when the element
                            // sets them (pitch above 0, overhang 0 or more).
                            if (ro.Pitch > 0) rr.Pitch = ro.Pitch;
                            if (ro.Over >= 0) rr.Over = ro.Over;
                            if (RoofEntry(j, o, rr, ro.Kind, li)) own.Add(li);
                        }
                    }
            }
            if (o != null && kind > 0 && p.Floors.Count > 0) {
                int li = PlanGen.RoofFloor(e, p);
                // This early exit closes the array itself, because the normal close at the end is
                // skipped.
                if (li < 0 || own.Contains(li)) { j.Close(']'); return; }
                PgFloor fl = p.Floors[li];
                // The automatic roof rests on top of the roof floor: its base height plus its
                // floor height.
                double z = PlanGen.FreeFloorZ(e, li) + fl.Height;
                // The footprint input is every non-air cell rectangle plus the element roof
                // rectangles, merged by RoofGeo.Footprint with 600. Each resulting outline becomes
                // one roof.
                List<double[]> rects = fl.Cells.Where(c => !c.Air)
                    .Select(c => new[] { c.X0, c.Y0, c.X1, c.Y1 }).ToList();
                rects.AddRange(ElemGeo.RoofRects(e, li));
                foreach (List<RP> fp in RoofGeo.Footprint(rects, 600)) {
                    RoofIn ri = RoofIn.Default(kind);
                    ri.Wall = fp;
                    ri.Gable = gable && kind != 3;
                    ri.ZWall = z;
                    if (o.House == 1) ri.BayFront = new RP(0, -1);
                    // RoofOver -1 = tự động.
                    if (o.RoofPitch > 0) ri.Pitch = o.RoofPitch;
                    if (o.RoofOver >= 0) ri.Over = o.RoofOver;
                    // Passes -1 so automatic roofs carry no "li" key.
                    RoofEntry(j, o, ri, kind, -1);
                }
            }
            j.Close(']');
        }
        /// <summary>1 mái: cao độ, các mặt mái và các mặt hồi kèm pháp tuyến ra ngoài.</summary>
        static bool RoofEntry(J j, PgOpt o, RoofIn ri, int kind, int li) {
            // When the built roof has no faces nothing is written and false is returned, so the
            // caller does not count the floor as roofed.
            RoofOut ro = RoofGeo.Build(ri);
            if (ro.Faces.Count == 0) return false;
            j.Open('{');
            j.Key("kind").Num(kind);
            j.Key("name").Str(RoofGeo.KindName(kind));
            j.Key("st").Num(o.RoofStruct);
            // The thickness written is 60 when RoofStruct is 1, and 120 otherwise.
            j.Key("t").Num(o.RoofStruct == 1 ? 60 : 120);
            if (li >= 0) j.Key("li").Num(li);
            j.Key("zw").Num(Math.Round(ro.ZWall, 1));
            j.Key("ze").Num(Math.Round(ro.ZEave, 1));
            j.Key("zt").Num(Math.Round(ro.ZTop, 1));
            j.Key("faces").Open('[');
            foreach (RoofFace f in ro.Faces) foreach (List<RP> part in f.Parts) {
                // Face parts with fewer than three points or an absolute area below 100 are
                // skipped. Each kept vertex is written as flat x, y, z, with z taken from the face
                // plane at that point.
                if (part.Count < 3 || Math.Abs(RoofGeo.Area(part)) < 100) continue;
                j.Open('[');
                foreach (RP r in part) j.Num(Math.Round(r.X, 1)).Num(Math.Round(r.Y, 1)).Num(Math.Round(f.Pl.Z(r), 1));
                j.Close(']');
            }
            j.Close(']');
            j.Key("gables").Open('[');
            foreach (RoofWall g in ro.Gables) {
                if (g.Pts.Count < 3) continue;
                // The normal is the gable edge direction turned a quarter turn. Its sign comes
                // from the winding of the wall polygon (the sign of its signed area), so it flips
                // together for clockwise and counter-clockwise footprints.
                RP d = (g.B - g.A).Unit;
                RP dOut = new RP(-d.Y * (RoofGeo.Area(ro.Wall) >= 0 ? 1 : -1), d.X * (RoofGeo.Area(ro.Wall) >= 0 ? 1 : -1));
                j.Open('{');
                j.Key("n").Open('[').Num(Math.Round(dOut.X, 4)).Num(Math.Round(dOut.Y, 4)).Close(']');
                j.Key("p").Open('[');
                foreach (double[] s in g.Pts) j.Num(Math.Round(s[0], 1)).Num(Math.Round(s[1], 1)).Num(Math.Round(s[2], 1));
                j.Close(']');
                j.Close('}');
            }
            j.Close(']');
            j.Close('}');
            return true;
        }
        static void StairJson(J j, PgBox b, PgOpt o, double h, PgStair ps, bool up) {
            // On the top floor the entry keeps the same keys but with empty tread and wall lists,
            // so the viewer shows only the plan.
            if (!up) {
                // Tầng trên cùng: không dựng bậc, chỉ ghi mặt bằng thang.
                j.Open('{');
                j.Key("kind").Num(b.SKind);
                j.Key("treads").Open('[').Close(']');
                j.Key("walls").Open('[').Close(']');
                StairPlan(j, ps);
                j.Close('}');
                return;
            }
            // Stair geometry comes in local coordinates, and W maps a local point to world
            // coordinates for every point written below.
            PgStairPlace sp = PlanGen.FreeStairPlace(b, o, h, 0);
            StairOut so = sp.Out;
            Func<double, double, double[]> W = sp.W;
            // Số bậc chẵn → lẻ.
            StairP pc = sp.P.Checked(new List<string>());
            // An even step count is raised by one, and the riser height is the checked total
            // height over that count: H 3300 with N 20 gives 21 risers of 157.1.
            int nn = (pc.N % 2 == 0) ? pc.N + 1 : pc.N;
            double hrsr = pc.H / nn;
            List<StairTread> tr = StairGen.Treads(sp.P);
            j.Open('{');
            j.Key("kind").Num(b.SKind);
            j.Key("n").Num(nn);
            j.Key("hr").Num(Math.Round(hrsr, 1));
            j.Key("w").Num(b.SW);
            j.Key("treads").Open('[');
            foreach (StairTread s in tr) {
                List<double[]> pl = s.Poly;
                // Treads with fewer than three points are skipped. A row is index, type, outer
                // ring as flat world x, y pairs, and an inner ring that stays empty when there is
                // none.
                if (pl == null || pl.Count < 3) continue;
                j.Open('[');
                j.Num(s.Idx).Num(s.Type);
                j.Open('[');
                foreach (double[] q in pl) { double[] u = W(q[0], q[1]); j.Num(Math.Round(u[0], 1)).Num(Math.Round(u[1], 1)); }
                j.Close(']');
                j.Open('[');
                if (s.Inner != null) foreach (double[] q in s.Inner) { double[] u = W(q[0], q[1]); j.Num(Math.Round(u[0], 1)).Num(Math.Round(u[1], 1)); }
                j.Close(']');
                j.Close(']');
            }
            j.Close(']');
            j.Key("walls").Open('[');
            // Stair walls are the closed polygon entities on layer WALL with type 'P' and at least
            // three points.
            foreach (E x in so.Es.Where(x => x.Ly == "WALL" && x.T == 'P' && x.Cl && x.Pts != null && x.Pts.Count >= 3)) {
                j.Open('[');
                foreach (double[] q in x.Pts) { double[] u = W(q[0], q[1]); j.Num(Math.Round(u[0], 1)).Num(Math.Round(u[1], 1)); }
                j.Close(']');
            }
            j.Close(']');
            StairPlan(j, ps);
            j.Close('}');
        }
        /// <summary>Mặt bằng thang 2D: khung bao và các đường vẽ.</summary>
        static void StairPlan(J j, PgStair ps) {
            // Without a plan stair the entry has no "box" or "lines" keys.
            if (ps == null) return;
            j.Key("box").Open('[');
            j.Num(Math.Round(ps.X0, 1)).Num(Math.Round(ps.Y0, 1)).Num(Math.Round(ps.X1, 1)).Num(Math.Round(ps.Y1, 1));
            j.Close(']');
            j.Key("lines").Open('[');
            if (ps.Lines != null) foreach (double[] pl in ps.Lines) {
                j.Open('[');
                foreach (double v in pl) j.Num(Math.Round(v, 1));
                j.Close(']');
            }
            j.Close(']');
        }
        /// <summary>Kết cấu: cao độ, cột, dầm, sàn, móng và cọc.</summary>
        static void StructJson(J j, PgFree e) {
            MbStruct st = e.Doc != null ? e.Doc.Struct : null;
            // The section is omitted when there is no structure or when columns, beams, slabs and
            // footings are all empty. Levels alone do not cause it to be written.
            if (st == null || (st.Columns.Count == 0 && st.Beams.Count == 0 && st.Slabs.Count == 0 && st.Footings.Count == 0)) return;
            j.Key("struct").Open('{');
            j.Key("rev").Num(st.Rev);
            // e.Doc is known to be non-null here, since st was read from it.
            j.Key("stale").Bool(e.Doc.StructStale);
            j.Key("source").Str(st.Source ?? "");
            j.Key("levels").Open('[');
            foreach (MbsLevel lv in st.Levels) {
                j.Open('[').Str(lv.Code ?? "").Str(lv.Name ?? "").Num(lv.Z);
                j.Close(']');
            }
            j.Close(']');
            j.Key("columns").Open('[');
            foreach (MbsColumn c in st.Columns) {
                j.Open('[').Str(c.Id ?? "").Num(c.X).Num(c.Y).Num(c.Z0).Num(c.Z1).Num(c.B).Num(c.H).Num(c.Angle).Str(c.Code ?? "");
                j.Close(']');
            }
            j.Close(']');
            j.Key("beams").Open('[');
            foreach (MbsBeam bm in st.Beams) {
                // Beams whose endpoints are missing or have fewer than two values are skipped.
                if (bm.From == null || bm.To == null || bm.From.Length < 2 || bm.To.Length < 2) continue;
                j.Open('[').Str(bm.Id ?? "").Num(bm.From[0]).Num(bm.From[1]).Num(bm.To[0]).Num(bm.To[1]).Num(bm.Z).Num(bm.B).Num(bm.H).Str(bm.Code ?? "");
                j.Close(']');
            }
            j.Close(']');
            j.Key("slabs").Open('[');
            foreach (MbsSlab sl in st.Slabs) {
                if (sl.Poly == null || sl.Poly.Count < 3) continue;
                j.Open('[').Str(sl.Id ?? "").Num(sl.Z).Num(sl.T).Str(sl.Code ?? "").Open('[');
                foreach (double[] pt in sl.Poly) {
                    // Malformed points are skipped one by one, while the slab row itself is still
                    // written.
                    if (pt == null || pt.Length < 2) continue;
                    j.Open('[').Num(pt[0]).Num(pt[1]);
                    j.Close(']');
                }
                j.Close(']').Close(']');
            }
            j.Close(']');
            j.Key("footings").Open('[');
            foreach (MbsFooting ft in st.Footings) {
                // Footing row: id, kind, position, bottom, L, B, H, angle, code, then a centre
                // array (empty unless two values exist) and an array of pile points.
                j.Open('[').Str(ft.Id ?? "").Str(ft.Kind ?? "").Num(ft.X).Num(ft.Y).Num(ft.Bottom).Num(ft.L).Num(ft.B).Num(ft.H).Num(ft.Angle).Str(ft.Code ?? "").Open('[');
                if (ft.Centre != null && ft.Centre.Length >= 2) j.Num(ft.Centre[0]).Num(ft.Centre[1]);
                j.Close(']').Open('[');
                if (ft.Piles != null) foreach (double[] pl in ft.Piles) {
                    if (pl == null || pl.Length < 2) continue;
                    j.Open('[').Num(pl[0]).Num(pl[1]);
                    j.Close(']');
                }
                j.Close(']').Close(']');
            }
            j.Close(']');
            if (st.Piles != null) {
                // The pile specification is a plain three-number array: D, L, segment count.
                j.Key("piles").Open('[').Num(st.Piles.D).Num(st.Piles.L).Num(st.Piles.Segments);
                j.Close(']');
            }
            j.Close('}');
        }
        /// <summary>Thành phần tự do của 1 tầng: khối, lỗ mở, lan can, cấu kiện;
        /// ghi nhận vật liệu và cấu kiện đã dùng cho mục lib.</summary>
        static void ElemJson(J j, PgFree e, int li, PgFloor fl, HashSet<string> mats, HashSet<string> comps) {
            // Returns without writing anything when the floor has no elements, so "elems" is an
            // optional key.
            if (e == null || li >= e.Floors.Count || e.Floors[li].Elems == null || e.Floors[li].Elems.Count == 0) return;
            ElemOut eo = ElemGeo.Build(e, li, fl);
            // Writes a point list as flat x, y pairs rounded to one decimal.
            Action<List<double[]>> ring = rg => {
                j.Open('[');
                foreach (double[] pt in rg) j.Num(Math.Round(pt[0], 1)).Num(Math.Round(pt[1], 1));
                j.Close(']');
            };
            j.Key("elems").Open('{');
            j.Key("solids").Open('[');
            foreach (ElemSolid so in eo.Solids) {
                if (so.Ring.Count < 3) continue;
                // A null material is recorded as an empty id. LibJson later skips any id it cannot
                // resolve.
                mats.Add(so.Mat ?? "");
                j.Open('[').Num(so.Id).Str(so.Kind).Str(so.Mat ?? "").Num(Math.Round(so.Z0, 1)).Num(Math.Round(so.Z1, 1));
                ring(so.Ring);
                j.Open('[');
                foreach (List<double[]> hole in so.Holes) ring(hole);
                j.Close(']');
                j.Close(']');
            }
            j.Close(']');
            j.Key("opens").Open('[');
            foreach (ElemOpenOut oo in eo.Opens) {
                PgOpen q = oo.Q;
                j.Open('[');
                // The orientation flag is always false here. The slot that holds null in plan
                // opening rows carries the angle, rounded to six decimals, and the element id is
                // appended at the end.
                j.Str(q.Kind).Num(Math.Round(q.X, 1)).Num(Math.Round(q.Y, 1)).Bool(false).Num(q.Width).Num(q.Sill)
                 .Num(q.Height).Num(q.WallT).Num(q.Into).Num(q.Hinge).Num(Math.Round(oo.Ang, 6));
                j.Open('[');
                foreach (double[] leaf in PlanGen.OpenLeafSegs(q)) {
                    j.Open('[');
                    j.Num(leaf[0]).Num(leaf[1]).Num(leaf[2]);
                    j.Close(']');
                }
                j.Close(']');
                j.Str(PlanGen.OpenStyle(q)).Str(q.Model ?? "").Num(PlanGen.OpenLeaves(q)).Num(oo.Id);
                j.Close(']');
            }
            j.Close(']');
            j.Key("rails").Open('[');
            foreach (ElemRailOut ra in eo.Rails) {
                mats.Add(ra.Mat ?? "");
                j.Open('[').Num(ra.Id).Str(ra.Style ?? "").Str(ra.Mat ?? "").Num(ra.Z0).Num(ra.Z1).Num(ra.T);
                ring(ra.Pts);
                j.Close(']');
            }
            j.Close(']');
            j.Key("comps").Open('[');
            foreach (ElemCompOut co in eo.Comps) {
                // Component ids are gathered by their library id, so each appears only once in
                // "lib" however often it is placed.
                comps.Add(co.C.Id);
                j.Open('[').Num(co.Id).Str(co.C.Id).Num(Math.Round(co.X, 1)).Num(Math.Round(co.Y, 1)).Num(co.Z)
                 .Num(co.Ang).Num(co.SX).Num(co.SY).Num(co.SZ);
                j.Close(']');
            }
            j.Close(']');
            j.Close('}');
        }
        /// <summary>Thư viện vật liệu và cấu kiện đã dùng.</summary>
        static void LibJson(J j, PgFree e, HashSet<string> mats, HashSet<string> comps) {
            // The lib section is omitted when no floor recorded any material or component.
            if (mats.Count == 0 && comps.Count == 0) return;
            j.Key("lib").Open('{');
            j.Key("mats").Open('{');
            foreach (string id in mats) {
                // Ids that do not resolve are skipped, so "mats" may list fewer entries than were
                // collected. A missing colour falls back to #cccccc.
                PgMat m = ElemLib.Mat(e, id);
                if (m == null) continue;
                j.Key(id).Open('[').Str(m.Color ?? "#cccccc").Num(m.Alpha).Num(m.Shine).Str(m.Name ?? "").Str(m.Tex ?? "").Num(m.TexW).Num(m.TexH);
                j.Close(']');
            }
            j.Close('}');
            j.Key("comps").Open('{');
            foreach (string id in comps) {
                PgComp c = ElemLib.Comp(e, id);
                if (c == null) continue;
                // Component row: name, W, D, H, GlbScale and the Glb path, empty when null.
                j.Key(id).Open('[').Str(c.Name ?? "").Num(c.W).Num(c.D).Num(c.H).Num(c.GlbScale).Str(c.Glb ?? "");
                j.Close(']');
            }
            j.Close('}');
            j.Close('}');
        }
    }
}
