/*
 * Rebuilds the plan outline of all beams as plain curves. Entities left by the previous run are
 * found by their XData under APP and erased. Each beam body's rectangle is mapped to world
 * coordinates and made into a region, and the regions are united into one. The union of the column
 * footprints is subtracted from it, and the result is exploded into curves tagged with the same
 * XData. The whole run happens in one transaction, and registering APP must come before any XData
 * is written.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace TorvoLia
{
    public static class BeamOutline
    {
        /// <summary>
        /// Used both to register the application and to tag output, and Rebuild erases by this tag,
        /// so changing it would leave earlier outlines in the drawing.
        /// </summary>
        private const string APP = "VNM_GIAODAM";

        // ---------------- vùng (Region) từ đa tuyến kín ----------------
        private static Region PolyRegion(IList<double[]> pts)
        {
            // The temporary polyline has zero bulge and width and uses only [0] and [1] of each
            // point; it is never added to the database, so finally disposes it.
            Polyline pl = new Polyline();
            for (int i = 0; i < pts.Count; i++) pl.AddVertexAt(i, new Point2d(pts[i][0], pts[i][1]), 0, 0, 0);
            pl.Closed = true;
            try
            {
                DBObjectCollection cs = new DBObjectCollection();
                cs.Add(pl);
                // Any failure, such as too few or coincident points, returns null instead of
                // throwing, and callers skip nulls.
                DBObjectCollection rs = Region.CreateFromCurves(cs);
                return rs.Count > 0 ? (Region)rs[0] : null;
            }
            catch { return null; }
            finally { pl.Dispose(); }
        }

        private static Region Union(IEnumerable<Region> rs)
        {
            // The first non-null region becomes the result and the others are merged into it and
            // disposed, so the inputs are consumed; it returns null if nothing was usable.
            Region acc = null;
            foreach (Region r in rs.Where(x => x != null))
            {
                if (acc == null) acc = r;
                else { acc.BooleanOperation(BooleanOperationType.BoolUnite, r); r.Dispose(); }
            }
            return acc;
        }

        /// <summary>Đổ vùng thành các vật thể con; gắn XData VNM_GIAODAM để
        /// còn xoá được. Trả số vật thể đã đổ.</summary>
        private static int AddExploded(Transaction tr, BlockTableRecord ms, Entity e,
            string layer, string lt, double lts)
        {
            int n = 0;
            DBObjectCollection outs = new DBObjectCollection();
            // Nested regions are exploded recursively and then disposed, because only their leaf
            // curves are appended.
            e.Explode(outs);
            foreach (DBObject o in outs)
            {
                if (o is Region r) { n += AddExploded(tr, ms, r, layer, lt, lts); r.Dispose(); continue; }
                Entity sub = (Entity)o;
                sub.Layer = layer;
                // A null linetype leaves the sub-entity's linetype and scale untouched.
                if (lt != null) { sub.Linetype = lt; sub.LinetypeScale = lts; }
                sub.XData = new ResultBuffer(new TypedValue(1001, APP), new TypedValue(1000, "duong bao dam"));
                ms.AppendEntity(sub);
                tr.AddNewlyCreatedDBObject(sub, true);
                n++;
            }
            // The count includes entities added by recursive calls.
            return n;
        }

        // ---------------- dựng / dựng lại ----------------
        /// <summary>Xoá đường bao cũ, tính lại và vẽ đường bao mới lên lớp MB.
        /// Trả số vật thể đã vẽ.</summary>
        public static int Rebuild(Database db, Project prj)
        {
            using (Ctx.Mode(true))
            {
                Dictionary<string, int> cnt; List<StripInst> pl;
                // Only the placement list pl feeds the beam bodies; cnt is not read here.
                Acad.CountPlacements(db, prj, out cnt, out pl, null);
                List<BeamBody> bodies = BeamJoin.Bodies(prj, pl);
                List<List<double[]>> cols = Acad.PlanColumns(db);

                Acad.LoadLinetypes(db);
                int n = 0;
                // Erasing and redrawing share this transaction, so if it is disposed without
                // Commit, the erasure is rolled back with it.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    RegAppTable rt = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
                    if (!rt.Has(APP))
                    {
                        rt.UpgradeOpen();
                        RegAppTableRecord r = new RegAppTableRecord { Name = APP };
                        rt.Add(r); tr.AddNewlyCreatedDBObject(r, true);
                    }
                    BlockTableRecord ms = Acad.ModelSpace(tr, db);
                    // This erasure runs even when there are no bodies, so Rebuild then only clears
                    // the old outline.
                    foreach (ObjectId id in ms)
                    {
                        Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (e == null || e.IsErased) continue;
                        ResultBuffer rb = e.GetXDataForApplication(APP);
                        if (rb != null) { rb.Dispose(); e.UpgradeOpen(); e.Erase(); }
                    }
                    if (bodies.Count > 0)
                    {
                        Acad.Prepare(tr, db, Ctx.G("sLay"));
                        IList<Region> regs = bodies.Select(b =>
                        {
                            List<double[]> pts = new List<double[]>();
                            // Local corners span xs to xe along the body and ±b/2 across it; for
                            // xs=0, xe=6000, b=220 they are (0,-110), (6000,-110), (6000,110),
                            // (0,110) before b.World maps them.
                            foreach (double[] c in new[] { new[] { b.G.xs, -b.G.b / 2 }, new[] { b.G.xe, -b.G.b / 2 },
                                                           new[] { b.G.xe, b.G.b / 2 },  new[] { b.G.xs, b.G.b / 2 } })
                            { double wx, wy; b.World(c[0], c[1], out wx, out wy); pts.Add(new[] { wx, wy }); }
                            return PolyRegion(pts);
                        }).ToList();
                        // If every rectangle failed, uA is null and nothing is drawn, but the
                        // erasure is still committed.
                        Region uA = Union(regs);
                        if (uA != null)
                        {
                            // Trừ phần phủ thân cột ("không vẽ phần dầm nằm trong cột").
                            Region uC = Union(cols.Select(PolyRegion).ToList());
                            if (uC != null)
                            {
                                // A failed subtraction keeps the full beam union.
                                try { uA.BooleanOperation(BooleanOperationType.BoolSubtract, uC); }
                                catch { /* không phủ hoặc hình dạng lạ — giữ nguyên */ }
                                uC.Dispose();
                            }
                            LinetypeTable ltt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
                            string lt = Acad.LtName("DASHED");
                            // The dashed linetype is used only if it exists in the table; its
                            // scale is 0.3 × Ctx.G("sLay").
                            n += AddExploded(tr, ms, uA, Acad.LayerName("MB"),
                                             ltt.Has(lt) ? lt : null, 0.3 * Ctx.G("sLay"));
                            uA.Dispose();
                        }
                    }
                    tr.Commit();
                }
                return n;
            }
        }
    }
}
