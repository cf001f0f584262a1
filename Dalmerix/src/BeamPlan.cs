using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace TorvoLia
{
    /// <summary>Lựa chọn khi "Vẽ nhanh dầm".</summary>
    public class BeamPlanOpt
    {
        /// <summary>
        /// Xs holds the spacings between number axes and Ys the spacings between letter axes. Both
        /// are text read by Views.ParseSp, and both are written back to the project after a run.
        /// </summary>
        public string Xs, Ys;      // chuỗi khoảng cách trục
        public string Axes = "";   // chỉ vẽ các trục này (rỗng = tất cả)
        public bool Grid;
        public Mong BeamH;         // dầm theo trục chữ (chạy ngang)
        public Mong BeamV;         // dầm theo trục số (chạy đứng)
        public bool Cols = true;
    }

    public static class BeamPlan
    {
        // ---------- vẽ một dầm ----------
        // Chạy dầm theo nhịp cho trước, chân dầm đặt tại 'at', quay một góc
        // 'rot' (0 rad = trục X, +π/2 = trục Y).
        // Tên khối theo CẢ CHUỖI nhịp: khác nhịp → khác khối.
        public static void Place(Transaction tr, Database db, Mong it, double[] spans, Point3d at, double rot)
        {
            using (Ctx.Mode(true))
            {
                Mong wb = Acad.WithSpans(it, spans);
                ObjectId id = Acad.DefineBlock(tr, db, Acad.BeamBlockName(it, spans),
                    Views.Footprint(wb, 0));
                Acad.Insert(tr, db, id, at, rot);
            }
        }

        /// <summary>Trục này có nằm trong bộ lọc không (rỗng = tất cả)?</summary>
        private static bool Pick(string filter, string name)
        {
            if (string.IsNullOrWhiteSpace(filter)) return true;
            var ds = filter.ToUpperInvariant().Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Tokens are split on comma, semicolon or space and compared case-insensitively as
            // whole names, so "a;3" selects axes A and 3.
            return ds.Any(t => t == name.ToUpperInvariant());
        }

        // ---------- vẽ cả mặt bằng ----------
        /// <summary>Vẽ lưới trục (nếu cần) rồi đặt dầm lên các trục đã chọn.
        /// Nhịp chạy DỌC theo đường trục đó: dầm theo trục chữ dùng Xs, dầm theo
        /// trục số dùng Ys và quay 90°.</summary>
        public static string Run(Database db, Project prj, BeamPlanOpt o, Point3d at)
        {
            using (Ctx.Mode(true))
                return Run0(db, prj, o, at);
        }

        private static string Run0(Database db, Project prj, BeamPlanOpt o, Point3d at)
        {
            double[] xs = Views.ParseSp(o.Xs), ys = Views.ParseSp(o.Ys);
            List<double> xc = new List<double> { 0 };
            // Running sums give the axis positions: spacings 3000,4000 give 0, 3000 and 7000, so n
            // spacings yield n+1 axes.
            foreach (double s in xs) xc.Add(xc[xc.Count - 1] + s);
            List<double> ycAll = new List<double> { 0 };
            foreach (double s in ys) ycAll.Add(ycAll[ycAll.Count - 1] + s);

            if (o.Grid) Cmds.DrawGrid(db, prj, xs, ys, at);
            Acad.LoadLinetypes(db);

            int nH = 0, nV = 0, nC = 0;
            // The grid and linetypes are handled before this transaction opens. Beams and columns
            // are committed together, or not at all if an exception leaves the transaction
            // uncommitted.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Dầm ngang (theo trục chữ): nhịp theo khoảng cách trục số.
                if (o.BeamH != null && xs.Length > 0)
                {
                    // Every selected letter axis gets one beam covering the whole Xs span string,
                    // starting at the first number axis.
                    for (int i = 0; i < ycAll.Count; i++)
                        if (Pick(o.Axes, Views.AxisChu(i)))
                        { Place(tr, db, o.BeamH, xs, new Point3d(at.X, at.Y + ycAll[i], 0), 0); nH++; }
                }
                if (o.BeamV != null && ys.Length > 0)
                {
                    // dầm đứng quay 90°: nhịp theo khoảng cách trục chữ, dọc theo trục Y
                    for (int i = 0; i < xc.Count; i++)
                        if (Pick(o.Axes, Views.AxisNum(i)))
                        { Place(tr, db, o.BeamV, ys, new Point3d(at.X + xc[i], at.Y, 0), Math.PI / 2); nV++; }
                }
                if (o.Cols)
                {
                    // Kích thước cột lấy từ dầm; mặc định 220.
                    Mong probe = o.BeamH ?? o.BeamV;
                    // Column size comes from the horizontal beam when one is chosen; 220 is used
                    // only when neither beam is chosen.
                    double bc = probe != null ? probe.P["bc"] : 220;
                    double hcot = probe != null ? probe.P["hcot"] : 220;
                    Dwg g = new Dwg(Ctx.G("sLay"));
                    // Columns go on every crossing; the axis filter does not apply to them.
                    for (int i = 0; i < xc.Count; i++)
                        for (int j = 0; j < ycAll.Count; j++)
                        {
                            // Coordinates are relative to the first crossing, and Emit shifts them
                            // by the picked point.
                            List<double[]> p = Dwg.Rect(xc[i] - bc / 2, ycAll[j] - hcot / 2, xc[i] + bc / 2, ycAll[j] + hcot / 2);
                            g.P(p, true, "COT", null); g.Hatch(p, "ANSI31", 0.25, 0, "COT");
                            nC++;
                        }
                    Acad.Emit(tr, db, Acad.ModelSpace(tr, db), g, at.X, at.Y);
                }
                tr.Commit();
            }
            // The project stores the spacings and origin only after the commit, so a run that
            // throws leaves them unchanged.
            prj.GridX = o.Xs; prj.GridY = o.Ys; prj.OriginX = at.X; prj.OriginY = at.Y; prj.HasOrigin = true;
            Storage.Save(db, prj);
            return $"Đã vẽ: {nH} dầm theo trục chữ, {nV} dầm theo trục số, {nC} cột.";
        }
    }
}
