/*
 * Creates or realigns the structural layer set listed in Acad.Lay, and can reset model-space
 * objects on those layers to ByLayer colour and lineweight. Lineweights come from a 3×3 table. The
 * table is indexed by a line-weight group, stored as an Xrecord under Key in the named objects
 * dictionary, and by the role each layer entry carries. SyncKc does all the work inside one
 * transaction and returns three counters. The LISP function vnm-kc-sync parses its two flags and
 * hands those counters back as integers.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace TorvoLia
{
    // CHUẨN LAYER KẾT CẤU · nhóm nét lưu trong từ điển bản vẽ (VNM_NHOMNET).
    // Đồng bộ theo layer (màu/nét/độ dày) và tuỳ chọn theo đối tượng (đưa về ByLayer).
    public class LayerStd
    {
        public const string Key = "VNM_NHOMNET";
        public const int DefaultGroup = 1;   // Trung bình
        // [nhóm][vai] — độ dày nét (1/100 mm).
        static readonly int[,] W = { {13, 25, 50}, {18, 35, 70}, {25, 50, 100} };
        /// <summary>
        /// An out-of-range group or role is clamped to 0..2 instead of throwing, so Weight(5, -1)
        /// reads W[2,0] and gives 25; the table values are the hundredths-of-millimetre numbers the
        /// LineWeight enum uses.
        /// </summary>
        public static LineWeight Weight(int grp, int role)
        {
            grp = Math.Max(0, Math.Min(2, grp)); role = Math.Max(0, Math.Min(2, role));
            return (LineWeight)W[grp, role];
        }
        /// <summary>
        /// Returns the first integer with type code 90 or 70 whose value lies in 0..2, skipping
        /// out-of-range values; a missing dictionary entry, an empty Xrecord or any exception falls
        /// back to 1, the same value as DefaultGroup.
        /// </summary>
        public static int Group(Transaction tr, Database db)
        {
            try
            {
                var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (!nod.Contains(Key)) return 1;
                var xr = tr.GetObject(nod.GetAt(Key), OpenMode.ForRead) as Xrecord;
                if (xr == null || xr.Data == null) return 1;
                foreach (TypedValue v in xr.Data.AsArray())
                    if (v.TypeCode == 90 || v.TypeCode == 70)
                    {
                        int g = Convert.ToInt32(v.Value);
                        if (g >= 0 && g <= 2) return g;
                    }
            }
            catch { }
            return 1;
        }
        // Đồng bộ layer kết cấu. Trả [số layer tạo/chỉnh, số đối tượng chỉnh, số đối tượng trên layer khóa].
        // update: true = căn cả layer sẵn có về chuẩn · false = chỉ tạo layer còn thiếu.
        // objects: true = đưa đối tượng trên layer chuẩn về màu/độ dày ByLayer (bỏ qua layer khóa).
        public static int[] SyncKc(Database db, bool objects, bool update)
        {
            Cmds.Open(db);                                 // đăng ký app id
            Acad.LoadLinetypes(db);
            int tao = 0, chinh = 0, giuLock = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                int grp = Group(tr, db);
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                var lts = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                var chuan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in Acad.Lay)
                {
                    string full = Acad.LayerName(kv.Key);
                    chuan.Add(full);
                    LayerTableRecord l;
                    if (lt.Has(full))
                    {
                        // With update off an existing layer is left exactly as it is and is not
                        // counted, so the first counter then counts only created layers.
                        if (!update) continue;
                        l = (LayerTableRecord)tr.GetObject(lt[full], OpenMode.ForWrite);
                    }
                    else
                    {
                        // The layer table was opened for read; it is upgraded once, when the first
                        // missing layer is found.
                        if (!lt.IsWriteEnabled) lt.UpgradeOpen();
                        l = new LayerTableRecord { Name = full };
                        lt.Add(l); tr.AddNewlyCreatedDBObject(l, true);
                    }
                    l.Color = Color.FromColorIndex(ColorMethod.ByAci, kv.Value.Item2);
                    l.LineWeight = Weight(grp, kv.Value.Item3);
                    string ltn = kv.Key == "TRUC" ? Acad.LtName("CENTER") : "Continuous";
                    if (lts.Has(ltn)) l.LinetypeObjectId = lts[ltn];
                    l.IsPlottable = kv.Key != "MBTIM";   // tim tường chỉ để tham chiếu, không in
                    tao++;
                }
                if (objects)
                {
                    var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                    foreach (ObjectId id in ms)
                    {
                        var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        // Only model-space entities are visited; the name set is case-insensitive
                        // and holds every standard name, including layers that were skipped
                        // because update was off.
                        if (ent == null || !chuan.Contains(ent.Layer)) continue;
                        var ent_l = (LayerTableRecord)tr.GetObject(ent.LayerId, OpenMode.ForRead);
                        if (ent_l.IsLocked) { giuLock++; continue; }   // layer khóa: giữ nguyên đối tượng
                        // Colour index 256 is ByLayer; entities already ByLayer in both colour and
                        // lineweight are neither reopened for write nor counted.
                        if (ent.ColorIndex != 256 || ent.LineWeight != LineWeight.ByLayer)
                        {
                            ent.UpgradeOpen();
                            ent.ColorIndex = 256; ent.LineWeight = LineWeight.ByLayer;
                            chinh++;
                        }
                    }
                }
                tr.Commit();
            }
            return new[] { tao, chinh, giuLock };
        }
        [LispFunction("vnm-kc-sync")]
        public object KcSync(ResultBuffer args)
        {
            if (!Lic.LispOk("vnm-kc-sync")) return null;
            bool objects = false; bool update = true;
            if (args != null)
            {
                int k = 0;
                foreach (var v in args)
                {
                    // Any argument other than nil counts as true, including 0; the first sets
                    // objects, the second update, and further ones are ignored, so with no
                    // arguments objects stays off and update stays on.
                    bool b = v.TypeCode != 5019;                       // nil = tắt
                    if (k == 0) objects = b;                            else if (k == 1) update = b;
                    k++;
                }
            }
            // On success the three counters return as a list of integers; any exception is logged,
            // shown on the command line and yields nil.
            try
            {
                var d = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                var r = SyncKc(d.Database, objects, update);
                return new ResultBuffer(new TypedValue(5010, r[0]), new TypedValue(5010, r[1]),
                                        new TypedValue(5010, r[2]));
            }
            catch (System.Exception ex)
            {
                RibbonUi.Log("vnm-kc-sync: " + ex);
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor
                    .WriteMessage("\nLỗi đồng bộ layer kết cấu: " + ex.Message);
                return null;
            }
        }
    }
}
