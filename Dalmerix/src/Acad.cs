using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace TorvoLia
{
    /// <summary>
    /// Ghi bản vẽ ra AutoCAD: lớp, kiểu chữ, kiểu kích thước, block cấu kiện (DALMERIX_&lt;tên&gt;,
    /// dầm _S&lt;nhịp&gt;, ô sàn _P&lt;dài&gt;x&lt;rộng&gt;, cấu kiện thẳng _L&lt;dài&gt;) và các thực thể của một Dwg.
    /// </summary>
    public static class Acad
    {
        const string Pre = "DALMERIX_";
        const string TextStyle = "DALMERIX", BoldStyle = "DALMERIX_DAM";

        // Lớp kết cấu theo mã dùng trong Dwg: tên (sau tiền tố layPre), màu ACI, vai độ dày (0 mảnh, 1 vừa, 2 đậm).
        public static readonly Dictionary<string, Tuple<string, short, int>> Lay = new Dictionary<string, Tuple<string, short, int>>
        {
            { "BT", Tuple.Create("BT", (short)7, 1) }, { "LOT", Tuple.Create("LOT", (short)8, 0) },
            { "THEP", Tuple.Create("THEP", (short)1, 2) }, { "THEPMB", Tuple.Create("THEPMB", (short)1, 1) },
            { "KT", Tuple.Create("KT", (short)3, 0) }, { "TEXT", Tuple.Create("TEXT", (short)2, 0) },
            { "TRUC", Tuple.Create("TRUC", (short)6, 0) }, { "TRUCKH", Tuple.Create("KYHIEU", (short)7, 0) },
            { "HATCH", Tuple.Create("HATCH", (short)8, 0) }, { "DAT", Tuple.Create("DAT", (short)33, 0) },
            { "COC", Tuple.Create("COC", (short)5, 1) }, { "CAT", Tuple.Create("CAT", (short)7, 2) },
            { "BANG", Tuple.Create("BANG", (short)7, 0) }, { "KHUNG", Tuple.Create("KHUNG", (short)7, 2) },
            { "COT", Tuple.Create("COT", (short)7, 1) }, { "MB", Tuple.Create("MB", (short)4, 1) },
            { "MBTIM", Tuple.Create("MBTIM", (short)6, 0) }, { "VUNG", Tuple.Create("VUNG", (short)8, 0) },
            { "VP", Tuple.Create("VP", (short)8, 0) },
        };

        /// <summary>XData gắn vào mọi thực thể Emit vẽ ra khi khác null (app phải đăng ký trước).</summary>
        public static ResultBuffer TagXd;

        // ---------- tên ----------
        public static string SafeName(string s)
        {
            var b = new System.Text.StringBuilder();
            // Replaces the characters AutoCAD rejects in symbol table names, and control
            // characters, with '_'. The input is trimmed first, and null gives "". For example "D
            // 1/2" becomes "D 1_2".
            foreach (char c in (s ?? "").Trim()) b.Append("<>/\\\":;?*|,=`".IndexOf(c) >= 0 || c < ' ' ? '_' : c);
            return b.ToString();
        }
        public static string BlockName(Mong it) { return Pre + SafeName(it.Name); }
        /// <summary>
        /// One decimal with an invariant dot, so L = 1234.56 gives "_L1234.6", which ItemOf parses
        /// back.
        /// </summary>
        public static string StripBlockName(Mong it, double L) { return BlockName(it) + "_L" + L.ToString("0.#", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Spans are rounded to whole units and joined with '-': {3600.4, 4200} gives
        /// "_S3600-4200". ParseBeamSpans splits on the same '-'.
        /// </summary>
        public static string BeamBlockName(Mong it, double[] spans) { return BlockName(it) + "_S" + string.Join("-", spans.Select(v => Math.Round(v).ToString(CultureInfo.InvariantCulture))); }
        public static string PanelBlockName(Mong it, double a, double b) { return BlockName(it) + "_P" + Math.Round(a).ToString(CultureInfo.InvariantCulture) + "x" + Math.Round(b).ToString(CultureInfo.InvariantCulture); }
        // Mã lớp của Dwg → tên lớp (KC-BT…); tên đã có gạch nối hoặc "0" giữ nguyên.
        public static string LayerName(string key)
        {
            // Null or empty becomes layer "0". "0" and names containing '-' are taken as finished
            // names. Other keys get the layPre prefix, and keys not in Lay keep their own text.
            if (string.IsNullOrEmpty(key) || key == "0" || key.IndexOf('-') >= 0) return string.IsNullOrEmpty(key) ? "0" : key;
            Tuple<string, short, int> d;
            return (Ctx.GS("layPre") ?? "") + (Lay.TryGetValue(key, out d) ? d.Item1 : key);
        }
        public static string LtName(string lt) { return string.IsNullOrEmpty(lt) ? "Continuous" : lt.ToUpperInvariant(); }

        public static double[] ParseBeamSpans(string s)
        {
            var r = new List<double>();
            foreach (var t in (s ?? "").Split('-'))
            {
                double v;
                // Any empty, non-numeric or non-positive piece empties the whole result. ItemOf
                // treats an empty array as "not a beam block".
                if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v) || v <= 0) return new double[0];
                r.Add(v);
            }
            return r.ToArray();
        }
        public static bool ParsePanel(string s, out double a, out double b)
        {
            a = b = 0;
            // "3000x4500" is accepted in either case of x. It needs exactly two parts, both
            // positive.
            var t = (s ?? "").ToUpperInvariant().Split('X');
            return t.Length == 2 && double.TryParse(t[0], NumberStyles.Float, CultureInfo.InvariantCulture, out a)
                && double.TryParse(t[1], NumberStyles.Float, CultureInfo.InvariantCulture, out b) && a > 0 && b > 0;
        }
        // Bản sao cấu kiện theo nhịp thực / kích thước ô thực (giữ Id để còn nhận ra).
        public static Mong WithSpans(Mong it, double[] spans)
        {
            // Id and OrigName are set from the source after Clone, so the sized copy still
            // identifies as the same item.
            var m = it.Clone(); m.Id = it.Id; m.OrigName = it.OrigName;
            Calc.SetSpans(m.P, spans);
            m.T["spans"] = BeamCalc.SpansKey(spans);
            return m;
        }
        public static Mong WithPanel(Mong it, double a, double b)
        {
            var m = it.Clone(); m.Id = it.Id; m.OrigName = it.OrigName;
            m.P["Lx"] = a; m.P["Ly"] = b;
            return m;
        }

        // ---------- bảng ----------
        public static BlockTableRecord ModelSpace(Transaction tr, Database db)
        {
            return (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        }
        public static void RegApp(Transaction tr, Database db, string name)
        {
            var t = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
            if (t.Has(name)) return;
            t.UpgradeOpen();
            var r = new RegAppTableRecord { Name = name };
            t.Add(r); tr.AddNewlyCreatedDBObject(r, true);
        }
        // Nạp các kiểu nét bản vẽ dùng (ngoài transaction).
        public static void LoadLinetypes(Database db)
        {
            foreach (string n in new[] { "DASHED", "CENTER" })
            {
                string lt = LtName(n);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // The existence check runs in its own short, committed transaction because the
                    // file load happens outside any transaction.
                    bool has = ((LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead)).Has(lt);
                    tr.Commit();
                    if (has) continue;
                }
                // acadiso.lin is tried first and acad.lin second. A failure is only logged, and
                // entities then fall back to ByLayer.
                try { db.LoadLineTypeFile(lt, "acadiso.lin"); }
                catch { try { db.LoadLineTypeFile(lt, "acad.lin"); } catch (System.Exception ex) { RibbonUi.Log("LoadLinetypes " + lt + ": " + ex.Message); } }
            }
        }
        // Lớp của mã key (tạo khi chưa có); trả tên lớp.
        static string Layer(Transaction tr, Database db, string key)
        {
            string name = LayerName(key);
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // An existing layer is returned as is, so later changes to Lay do not reach layers
            // already in the drawing.
            if (lt.Has(name)) return name;
            Tuple<string, short, int> d;
            // A key that is not in Lay, including a full layer name with '-', gets ACI 7 and the
            // thin weight role.
            if (!Lay.TryGetValue(key ?? "", out d)) d = Tuple.Create(name, (short)7, 0);
            lt.UpgradeOpen();
            var l = new LayerTableRecord { Name = name };
            l.Color = Color.FromColorIndex(ColorMethod.ByAci, d.Item2);
            l.LineWeight = LayerStd.Weight(LayerStd.Group(tr, db), d.Item3);
            var lts = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            // CENTER is only available if LoadLinetypes ran before the layer was first created.
            // Because of the early return above, an axis layer made earlier stays continuous.
            if (key == "TRUC" && lts.Has(LtName("CENTER"))) l.LinetypeObjectId = lts[LtName("CENTER")];
            // MBTIM layers are created not plottable.
            l.IsPlottable = key != "MBTIM";
            lt.Add(l); tr.AddNewlyCreatedDBObject(l, true);
            return name;
        }
        static ObjectId Style(Transaction tr, Database db, string name, string file)
        {
            var st = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            if (st.Has(name)) return st[name];
            st.UpgradeOpen();
            var r = new TextStyleTableRecord { Name = name, FileName = file };
            var id = st.Add(r); tr.AddNewlyCreatedDBObject(r, true);
            return id;
        }
        // Chuẩn bị vẽ ở tỉ lệ 1:scale: các lớp kết cấu, kiểu chữ, kiểu kích thước DALMERIX_1-scale
        // (theo chuẩn DIM của dự án, như lệnh vnm-dim-std). Trả kiểu kích thước.
        public static ObjectId Prepare(Transaction tr, Database db, double scale)
        {
            // The negated test also turns NaN into 1.
            if (!(scale > 0)) scale = 1;
            foreach (var k in Lay.Keys) Layer(tr, db, k);
            Style(tr, db, TextStyle, "arial.ttf");
            Style(tr, db, BoldStyle, "arialbd.ttf");
            // The style name uses the rounded scale, so 99.6 and 100.4 share "DALMERIX_1-100". The
            // first one created keeps its Dimscale because an existing style is returned
            // unchanged.
            string name = "DALMERIX_1-" + Math.Round(scale).ToString(CultureInfo.InvariantCulture);
            var dst = (DimStyleTable)tr.GetObject(db.DimStyleTableId, OpenMode.ForRead);
            if (dst.Has(name)) return dst[name];
            var s = DimStd.Read(tr, db);
            var ds = new DimStyleTableRecord { Name = name };
            ds.Dimscale = scale; ds.Dimtad = 1; ds.Dimtih = false; ds.Dimtoh = false;
            // Decimal units, trailing zeros suppressed, and text moved without a leader when it
            // does not fit. These are set before the project DIM standard is applied.
            ds.Dimlunit = 2; ds.Dimzin = 8; ds.Dimtmove = 2; ds.Dimatfit = 3; ds.Dimlfac = 1;
            DimStd.Apply(ds, s, DimStd.TextStyle(tr, db, s, ObjectId.Null), DimStd.Tick(tr, db, s));
            dst.UpgradeOpen();
            var id = dst.Add(ds); tr.AddNewlyCreatedDBObject(ds, true);
            return id;
        }

        // ---------- vẽ ----------
        /// <summary>Vẽ các thực thể của d vào btr, dời (ox, oy). Trả id các thực thể đã vẽ.</summary>
        public static List<ObjectId> Emit(Transaction tr, Database db, BlockTableRecord btr, Dwg d, double ox = 0, double oy = 0)
        {
            var ids = new List<ObjectId>();
            ObjectId dim = Prepare(tr, db, d.S);
            ObjectId ts = Style(tr, db, TextStyle, "arial.ttf"), tb = Style(tr, db, BoldStyle, "arialbd.ttf");
            var ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            // The target may arrive opened for read.
            if (!btr.IsWriteEnabled) btr.UpgradeOpen();
            Func<double, double, Point3d> P = (x, y) => new Point3d(x + ox, y + oy, 0);
            Action<Entity, string, string> add = (en, ly, lt) =>
            {
                en.SetDatabaseDefaults(db);
                en.Layer = Layer(tr, db, ly);
                // A linetype is set only when it is loaded; otherwise the entity stays ByLayer.
                // Its scale follows the drawing scale: S = 100 gives 30.
                if (!string.IsNullOrEmpty(lt) && ltt.Has(LtName(lt))) { en.Linetype = LtName(lt); en.LinetypeScale = 0.3 * d.S; }
                ids.Add(btr.AppendEntity(en)); tr.AddNewlyCreatedDBObject(en, true);
                // The app named in TagXd must already be in the RegApp table.
                if (TagXd != null) en.XData = TagXd;
            };
            Action<double, double, string, double, char, char, double, string, bool> text = (x, y, s, h, ha, va, rot, ly, bold) =>
            {
                if (string.IsNullOrEmpty(s)) return;
                // The height defaults to 2.5·S (S = 50 gives 125). The rotation comes in degrees.
                var t = new DBText { TextString = s, Height = h > 0 ? h : 2.5 * d.S, Rotation = rot * Math.PI / 180, TextStyleId = bold ? tb : ts, Position = P(x, y) };
                // Left/base text is placed by Position alone. Other alignments need
                // AlignmentPoint, and AdjustAlignment runs only after the text is in the database.
                bool adj = ha == 'c' || ha == 'r' || va == 'm' || va == 't';
                if (adj)
                {
                    t.HorizontalMode = ha == 'c' ? TextHorizontalMode.TextCenter : ha == 'r' ? TextHorizontalMode.TextRight : TextHorizontalMode.TextLeft;
                    t.VerticalMode = va == 'm' ? TextVerticalMode.TextVerticalMid : va == 't' ? TextVerticalMode.TextTop : TextVerticalMode.TextBase;
                    t.AlignmentPoint = P(x, y);
                }
                add(t, ly, null);
                if (adj) t.AdjustAlignment(db);
            };
            foreach (E e in d.Es)
            {
                switch (e.T)
                {
                    case 'L': add(new Line(P(e.X1, e.Y1), P(e.X2, e.Y2)), e.Ly, e.Lt); break;
                    case 'P':
                        {
                            if (e.Pts == null || e.Pts.Count < 2) break;
                            var pl = new Polyline();
                            for (int i = 0; i < e.Pts.Count; i++) pl.AddVertexAt(i, new Point2d(e.Pts[i][0] + ox, e.Pts[i][1] + oy), 0, 0, 0);
                            pl.Closed = e.Cl;
                            add(pl, e.Ly, e.Lt);
                            break;
                        }
                    case 'C': add(new Circle(P(e.X1, e.Y1), Vector3d.ZAxis, e.R), e.Ly, e.Lt); break;
                    case 'D':
                        {
                            // chấm đặc: đa tuyến hai cung, bề rộng bằng bán kính (như DONUT trong 0)
                            var pl = new Polyline();
                            // The two vertices sit at ±R/2 with bulge 1 (two half circles) and
                            // width R, which fills a disc of radius R. With R = 2 the vertices are
                            // at x ± 1 and the dot is 4 across.
                            pl.AddVertexAt(0, new Point2d(e.X1 - e.R / 2 + ox, e.Y1 + oy), 1, e.R, e.R);
                            pl.AddVertexAt(1, new Point2d(e.X1 + e.R / 2 + ox, e.Y1 + oy), 1, e.R, e.R);
                            pl.Closed = true;
                            add(pl, e.Ly, null);
                            break;
                        }
                    case 'S':
                        if (e.Pts == null || e.Pts.Count < 3) break;
                        // Only the first three points are used. Repeating the third point as the
                        // fourth makes a filled triangle.
                        add(new Solid(P(e.Pts[0][0], e.Pts[0][1]), P(e.Pts[1][0], e.Pts[1][1]), P(e.Pts[2][0], e.Pts[2][1]), P(e.Pts[2][0], e.Pts[2][1])), e.Ly, null);
                        break;
                    case 'T': text(e.X1, e.Y1, e.S, e.H, e.Ha, e.Va, e.Rot, e.Ly, e.Bold); break;
                    case 'X':
                        {
                            if (e.Pts == null || e.Pts.Count < 3) break;
                            var h = new Hatch();
                            // The hatch is put into the database before its pattern and loop are
                            // set.
                            add(h, e.Ly, null);
                            h.PatternAngle = e.Ang * Math.PI / 180;
                            h.PatternScale = e.Sc > 0 ? e.Sc : 1;
                            h.SetHatchPattern(HatchPatternType.PreDefined, string.IsNullOrEmpty(e.Pat) ? "SOLID" : e.Pat.ToUpperInvariant());
                            h.Associative = false;
                            var vs = new Point2dCollection(); var bs = new DoubleCollection();
                            // The first point is appended again to close the loop. Bulge 0 keeps
                            // every edge straight.
                            foreach (var q in e.Pts.Concat(new[] { e.Pts[0] })) { vs.Add(new Point2d(q[0] + ox, q[1] + oy)); bs.Add(0); }
                            h.AppendLoop(HatchLoopTypes.Polyline, vs, bs);
                            h.EvaluateHatch(true);
                            break;
                        }
                    case 'K':
                        {
                            // ký hiệu thép: vòng tròn số hiệu cạnh (X1,Y1), chữ ghi chú phía bên kia
                            bool right = e.Ha != 'l';
                            // The circle centre sits R away from (X1,Y1), so the circle touches
                            // that point. It lies on the right unless Ha is 'l', and the label
                            // goes on the other side, 0.34·H out.
                            double cx = e.X1 + (right ? e.R : -e.R);
                            add(new Circle(P(cx, e.Y1), Vector3d.ZAxis, e.R), e.Ly, null);
                            text(cx, e.Y1, e.Pat, e.H, 'c', 'm', 0, "TEXT", false);
                            string up, dn; Dwg.SplitLab(e.S, out up, out dn);
                            double gx = right ? e.X1 - 0.34 * e.H : e.X1 + 0.34 * e.H; char ga = right ? 'r' : 'l';
                            // Va '0' writes the label as one line. Otherwise its two parts go
                            // above (baseline +0.34·H) and below (top −0.30·H) the centre line.
                            if (e.Va == '0') text(gx, e.Y1, e.S, e.H, ga, 'm', 0, "TEXT", false);
                            else
                            {
                                text(gx, e.Y1 + 0.34 * e.H, up, e.H, ga, 'b', 0, "TEXT", false);
                                text(gx, e.Y1 - 0.30 * e.H, dn, e.H, ga, 't', 0, "TEXT", false);
                            }
                            break;
                        }
                    case 'H':
                    case 'V':
                        {
                            bool hz = e.T == 'H';
                            // 'H' measures X1→X2 with the dimension line at Y2. 'V' is rotated
                            // 90°, measures Y1→Y2 and puts the dimension line at X2. Empty text
                            // shows the measured value.
                            var rd = hz ? new RotatedDimension(0, P(e.X1, e.Y1), P(e.X2, e.Y1), P(e.X1, e.Y2), "", dim)
                                        : new RotatedDimension(Math.PI / 2, P(e.X1, e.Y1), P(e.X1, e.Y2), P(e.X2, e.Y1), "", dim);
                            // Lf is applied only when positive and not 1. With Lf = 0.5 the
                            // dimension shows half the drawn length.
                            if (e.Lf > 0 && Math.Abs(e.Lf - 1) > 1e-12) rd.Dimlfac = e.Lf;
                            add(rd, e.Ly, null);
                            break;
                        }
                }
            }
            return ids;
        }

        // Định nghĩa (hoặc vẽ lại) block name theo d; gốc block là gốc toạ độ của d.
        public static ObjectId DefineBlock(Transaction tr, Database db, string name, Dwg d)
        {
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord b;
            if (bt.Has(name))
            {
                b = (BlockTableRecord)tr.GetObject(bt[name], OpenMode.ForWrite);
                // Erasing the old contents and redrawing in place keeps the block's ObjectId, so
                // every existing reference shows the new drawing. ToList avoids erasing while
                // enumerating the record.
                foreach (ObjectId id in b.Cast<ObjectId>().ToList()) tr.GetObject(id, OpenMode.ForWrite).Erase();
            }
            else
            {
                bt.UpgradeOpen();
                b = new BlockTableRecord { Name = name, Origin = Point3d.Origin };
                bt.Add(b); tr.AddNewlyCreatedDBObject(b, true);
            }
            Emit(tr, db, b, d);
            return b.ObjectId;
        }
        public static ObjectId Insert(Transaction tr, Database db, ObjectId blk, Point3d at, double rot)
        {
            var br = new BlockReference(at, blk) { Rotation = rot };
            br.SetDatabaseDefaults(db);
            // References go on layer "0". The entities inside keep their own layers.
            br.Layer = "0";
            var id = ModelSpace(tr, db).AppendEntity(br);
            tr.AddNewlyCreatedDBObject(br, true);
            return id;
        }

        // ---------- block ↔ cấu kiện ----------
        // Cấu kiện của block DALMERIX_… (Cmds.ItemOfBlock) theo hậu tố: kind "" (đặt đơn lẻ), "S" dầm theo nhịp,
        // "P" ô sàn, "L" cấu kiện thẳng; hậu tố không hợp loại cấu kiện thì null.
        static Mong ItemOf(Project prj, string block, out string kind, out double[] spans, out double a, out double b)
        {
            kind = ""; spans = null; a = b = 0;
            string suf;
            Mong i = Cmds.ItemOfBlock(prj, block ?? "", out suf);
            if (i == null) return null;
            // A bare name only stands for items placed singly. Beam, panel, linear and "cocbt"
            // items need a suffix, so a bare block of theirs maps to null.
            if (suf == "") return Defs.IsLinear(i.Type) || Defs.IsBeam(i.Type) || Defs.IsPanel(i.Type) || i.Type == "cocbt" ? null : i;
            char k = char.ToUpperInvariant(suf[0]);
            string rest = suf.Substring(1);
            // When the spans do not parse, the later letters cannot match, so the result is null.
            if (k == 'S' && Defs.IsBeam(i.Type)) { spans = ParseBeamSpans(rest); if (spans.Length > 0) { kind = "S"; return i; } }
            if (k == 'P' && Defs.IsPanel(i.Type) && ParsePanel(rest, out a, out b)) { kind = "P"; return i; }
            if (k == 'L' && Defs.IsLinear(i.Type) && double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out a)) { kind = "L"; return i; }
            return null;
        }

        /// <summary>
        /// Đếm cấu kiện đã đặt trong Model: counts theo TÊN (chữ hoa) cho cấu kiện đặt đơn lẻ; strips cho dầm
        /// (Spans), ô sàn (Panel) và cấu kiện thẳng. Có sel: chỉ đếm phần được chọn, riêng dầm vẫn lấy đủ
        /// (để xét giao nhau) với Sel = có được chọn hay không.
        /// </summary>
        public static void CountPlacements(Database db, Project prj, out Dictionary<string, int> counts, out List<StripInst> strips, HashSet<ObjectId> sel = null)
        {
            counts = new Dictionary<string, int>();
            strips = new List<StripInst>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                // Cache per block definition, so each name is parsed once. Null is cached too, so
                // foreign blocks are skipped cheaply.
                var byDef = new Dictionary<ObjectId, Tuple<Mong, string, double[], double, double>>();
                foreach (ObjectId id in ms)
                {
                    var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null || br.IsErased) continue;
                    Tuple<Mong, string, double[], double, double> m;
                    if (!byDef.TryGetValue(br.BlockTableRecord, out m))
                    {
                        string kind; double[] sp; double a, b;
                        var btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                        var it = ItemOf(prj, btr.Name, out kind, out sp, out a, out b);
                        byDef[br.BlockTableRecord] = m = it == null ? null : Tuple.Create(it, kind, sp, a, b);
                    }
                    if (m == null) continue;
                    bool on = sel == null || sel.Contains(id);
                    Mong i = m.Item1;
                    // Beams are always listed, even outside the selection, with Sel telling
                    // whether they were picked.
                    if (m.Item2 == "S")
                        strips.Add(new StripInst { Name = i.Name, Spans = BeamCalc.SpansKey(m.Item3), L = m.Item3.Sum(), X = br.Position.X, Y = br.Position.Y, Rot = br.Rotation, W = i.V("b"), Sel = on });
                    else if (!on) continue;
                    else if (m.Item2 == "P")
                        strips.Add(new StripInst { Name = i.Name, Panel = true, L = m.Item4, W = m.Item5, X = br.Position.X, Y = br.Position.Y, Rot = br.Rotation });
                    else if (m.Item2 == "L")
                        strips.Add(new StripInst { Name = i.Name, L = m.Item4, X = br.Position.X, Y = br.Position.Y, Rot = br.Rotation });
                    else
                    {
                        // Single placements are counted by upper-cased name, so "m1" and "M1" add
                        // up together.
                        string k = i.Name.ToUpperInvariant(); int n;
                        counts.TryGetValue(k, out n); counts[k] = n + 1;
                    }
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Vẽ lại block của mọi cấu kiện theo thông số hiện tại; cấu kiện đổi tên (OrigName) thì đổi tên block
        /// theo, để các vị trí đã đặt vẫn thuộc cấu kiện đó.
        /// </summary>
        public static void SyncBlocks(Database db, Project prj)
        {
            // Runs before the transaction so that layers created during the redraw can find
            // CENTER.
            LoadLinetypes(db);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                var defs = new List<BlockTableRecord>();
                foreach (ObjectId id in bt)
                {
                    var b = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    // Layouts, anonymous blocks and xref blocks are never renamed or redrawn.
                    if (!b.IsLayout && !b.IsAnonymous && !b.IsFromExternalReference) defs.Add(b);
                }
                // đổi tên
                foreach (var it in prj.Items.Where(i => !string.IsNullOrEmpty(i.OrigName)
                    && !string.Equals(SafeName(i.OrigName), SafeName(i.Name), StringComparison.OrdinalIgnoreCase)))
                    foreach (string pre in new[] { Pre, "DTOOLREF_" })
                    {
                        string o = (pre + SafeName(it.OrigName)).ToUpperInvariant(), n = pre + SafeName(it.Name);
                        foreach (var b in defs)
                        {
                            string bn = b.Name.ToUpperInvariant();
                            // Matches the exact old name, or the old name plus "_" plus S, P or L
                            // and at least one more character. With o = "DALMERIX_D1", both
                            // "DALMERIX_D1" and "DALMERIX_D1_S3600" match. "DALMERIX_D10" and
                            // "DALMERIX_D1_X" do not.
                            if (bn != o && !(bn.StartsWith(o + "_") && bn.Length > o.Length + 2 && "SPL".IndexOf(bn[o.Length + 1]) >= 0)) continue;
                            // Keeps the suffix as written in the existing block name, so
                            // "_S3600-4200" carries over unchanged.
                            string nn = n + b.Name.Substring(o.Length);
                            // When the target name already exists, the block keeps its old name
                            // and its placements stay unlinked from the renamed item.
                            if (bt.Has(nn)) continue;
                            b.UpgradeOpen(); b.Name = nn;
                        }
                    }
                // vẽ lại
                foreach (var b in defs)
                {
                    string bn = b.Name, kind; double[] sp; double a, c;
                    // Reference copies are looked up under the DALMERIX_ name (9 is the length of
                    // "DTOOLREF_"). Only the single-placement kind is redrawn, and it is redrawn
                    // under its own DTOOLREF_ name.
                    bool refCopy = bn.StartsWith("DTOOLREF_", StringComparison.OrdinalIgnoreCase);
                    Mong it = ItemOf(prj, refCopy ? Pre + bn.Substring(9) : bn, out kind, out sp, out a, out c);
                    if (it == null || (refCopy && kind != "")) continue;
                    Dwg d;
                    try
                    {
                        using (Ctx.BodyMode(Defs.IsBody(it.Type)))
                        using (Ctx.Mode(Defs.UsesD(it.Type)))
                            d = kind == "S" ? Views.Footprint(WithSpans(it, sp), 0)
                              : kind == "P" ? Views.Footprint(WithPanel(it, a, c), 0)
                              : Views.Footprint(it, kind == "L" ? a : 0);
                    }
                    catch (System.Exception ex) { RibbonUi.Log("SyncBlocks " + bn + ": " + ex.Message); continue; }
                    DefineBlock(tr, db, bn, d);
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Đường bao cột trên mặt bằng: đa tuyến kín trên lớp cột trong Model và trong các block cấu kiện đặt ở Model
        /// (theo vị trí, góc xoay của block).
        /// </summary>
        public static List<List<double[]>> PlanColumns(Database db)
        {
            var r = new List<List<double[]>>();
            string col = LayerName("COT");
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                Action<Polyline, Matrix3d> take = (pl, m) =>
                {
                    // Only closed polylines with at least 3 vertices on the current column layer
                    // name (compared case-insensitively) count.
                    if (!pl.Closed || pl.NumberOfVertices < 3 || !string.Equals(pl.Layer, col, StringComparison.OrdinalIgnoreCase)) return;
                    var pg = new List<double[]>();
                    for (int i = 0; i < pl.NumberOfVertices; i++) { var q = pl.GetPoint3dAt(i).TransformBy(m); pg.Add(new[] { q.X, q.Y }); }
                    r.Add(pg);
                };
                foreach (ObjectId id in ms)
                {
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null || e.IsErased) continue;
                    if (e is Polyline) { take((Polyline)e, Matrix3d.Identity); continue; }
                    var br = e as BlockReference;
                    if (br == null) continue;
                    var btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                    if (!btr.Name.StartsWith(Pre, StringComparison.OrdinalIgnoreCase) && !btr.Name.StartsWith("DTOOLREF_", StringComparison.OrdinalIgnoreCase)) continue;
                    // Only one level of nesting is read. BlockTransform carries the block's
                    // position, rotation and scale into Model coordinates.
                    foreach (ObjectId cid in btr)
                    {
                        var pl = tr.GetObject(cid, OpenMode.ForRead) as Polyline;
                        if (pl != null) take(pl, br.BlockTransform);
                    }
                }
                tr.Commit();
            }
            return r;
        }
    }
}
