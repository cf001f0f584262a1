// Đường bao mép ngoài/trong móng băng, vẽ lại từ vị trí các móng băng đã đặt.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace TorvoLia {
  public static class StripOutline {
    /// <summary>
    /// Registered application name stored in the xdata of every outline entity; Rebuild finds and
    /// erases earlier outline entities by it.
    /// </summary>
    const string APP = "VNM_GIAO";
    static Region RectRegion(StripGeo g, double t0, double t1)
    {
      // Full-length rectangle: along the strip from -L/2 to L/2, across it from t0 to t1.
      return RectRegion(g, t0, t1, -g.L / 2, g.L / 2);
    }
    /// <summary>
    /// Builds a rectangle in the strip's local coordinates, s along its length and t across it. The
    /// corners are mapped to world X/Y by g.World. The region is made from a temporary closed
    /// polyline, and the result is null when no region is created.
    /// </summary>
    static Region RectRegion(StripGeo g, double t0, double t1, double s0, double s1)
    {
      var pl = new Polyline();
      int i = 0;
      double[][] uvs = new[] {new[]{s0,t0}, new[]{s1,t0}, new[]{s1,t1}, new[]{s0,t1}};
      foreach (var uv in uvs) {
        double x, y; g.World(uv[0], uv[1], out x, out y);
        pl.AddVertexAt(i++, new Point2d(x, y), 0, 0, 0);
      }
      pl.Closed = true;
      var cs = new DBObjectCollection(); cs.Add(pl);
      var rs = Region.CreateFromCurves(cs); pl.Dispose();
      return rs.Count > 0 ? (Region)rs[0] : null;
    }
    /// <summary>
    /// Unites the non-null regions into the first one and disposes of each merged input; the result
    /// is null when there are none.
    /// </summary>
    static Region Union(List<Region> rs)
    {
      Region acc = null;
      foreach (var r in rs.Where(x => x != null)) {
        if (acc == null) { acc = r; continue; }
        acc.BooleanOperation(BooleanOperationType.BoolUnite, r);
        r.Dispose();
      }
      return acc;
    }
    /// <summary>
    /// Explodes a region into its boundary entities and recurses into nested regions. Each curve
    /// gets the layer and the APP xdata tag before it is added to model space. Returns the count
    /// added.
    /// </summary>
    static int AddExploded(Transaction tr, BlockTableRecord ms, Entity e, string layer)
    {
      int n = 0;
      var kids = new DBObjectCollection();
      e.Explode(kids);
      foreach (DBObject ko in kids) {
        if (ko is Region) { n += AddExploded(tr, ms, (Region)ko, layer); ko.Dispose(); continue; }
        var k = (Entity)ko; k.Layer = layer;
        k.XData = new ResultBuffer(new TypedValue(1001, APP), new TypedValue(1000, "duong bao mong bang"));
        ms.AppendEntity(k); tr.AddNewlyCreatedDBObject(k, true); n++;
      }
      return n;
    }
    /// <summary>
    /// Erases the previous tagged outline, then redraws it from the strip instances found in the
    /// drawing. Returns the number of entities added.
    /// </summary>
    public static int Rebuild(Database db, Project prj)
    {
      Dictionary<string, int> det; List<StripInst> inst;
      Acad.CountPlacements(db, prj, out det, out inst);
      StripRib.Assign(prj, inst);
      var items = new List<StripGeo>();
      foreach (var c in inst) {
        // Instances are matched to "bang" items by case-insensitive name; instances without a
        // match are left out.
        var mg = prj.Items.FirstOrDefault(i => i.Type == "bang" &&
          string.Equals(i.Name, c.Name, StringComparison.OrdinalIgnoreCase));
        if (mg != null) items.Add(new StripGeo(mg, c));
      }
      int n = 0;
      using (var tr = db.TransactionManager.StartTransaction()) {
        var rat = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        // The app name must be registered before xdata can reference it.
        if (!rat.Has(APP)) { rat.UpgradeOpen();
          var r = new RegAppTableRecord(); r.Name = APP; rat.Add(r); tr.AddNewlyCreatedDBObject(r, true); }
        var ms = Acad.ModelSpace(tr, db);
        foreach (ObjectId id in ms) {
          var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
          if (e == null || e.IsErased) continue;
          using (var x = e.GetXDataForApplication(APP)) {
            if (x == null) continue; e.UpgradeOpen(); e.Erase();
          }
        }
        if (items.Count > 0) {
          Acad.Prepare(tr, db, Ctx.G("sLay"));
          string loMB = Acad.LayerName("MB");
          // Outer outline: union of full-width rectangles of width B over every strip.
          var ng = Union(items.Select(g => RectRegion(g, -g.B/2, g.B/2)).ToList());
          if (ng != null) { n += AddExploded(tr, ms, ng, loMB); ng.Dispose(); }
          // Second outline: for strips with bs above 0, a band bs wide centred at offset es across
          // the strip, between sR0 and sR1 along it.
          var tr2 = Union(items.Where(g => g.bs > 0).Select(g => RectRegion(g, g.es - g.bs/2, g.es + g.bs/2, g.sR0, g.sR1)).ToList());
          if (tr2 != null) { n += AddExploded(tr, ms, tr2, loMB); tr2.Dispose(); }
        }
        tr.Commit();
      }
      return n;
    }
  }
}
