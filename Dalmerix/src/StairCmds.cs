using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace TorvoLia
{
    /// <summary>Writes the stair and tank generators' entities into the drawing.</summary>
    public static class StairCmds
    {
        // Generator layer codes → Dwg layer codes, as StairGen.Preview and TankGen.Preview show
        // them; an unknown code goes to BT.
        static readonly Dictionary<string, string> Map = new Dictionary<string, string>
        {
            { "VIS", "BT" }, { "HID", "LOT" }, { "BRK", "BT" }, { "WALK", "COC" }, { "TXT", "TEXT" }, { "RAIL", "BANG" },
            { "WALL", "THEP" }, { "HAT", "HATCH" }, { "MARK", "CAT" }, { "SYM", "TRUC" }, { "CUT", "CAT" }, { "TTL", "TEXT" },
            { "TEXT", "TEXT" }, { "TRUC", "TRUC" }, { "HATCH", "HATCH" }
        };

        /// <summary>
        /// Draws es into model space at 1:S, turned by rot degrees about the origin and then moved
        /// to at, through Acad.Emit (layers, text styles and the DALMERIX_1-S dimension style).
        /// Returns the number of entities drawn.
        /// </summary>
        public static int Emit(Database db, List<E> es, double S, Point3d at, double rot)
        {
            var g = new Dwg(S);
            double a = rot * Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
            Func<double, double, double> X = (x, y) => x * c - y * s, Y = (x, y) => x * s + y * c;
            foreach (E e in es)
            {
                string ly;
                if (e.Ly == null || !Map.TryGetValue(e.Ly, out ly)) ly = "BT";
                g.Es.Add(new E
                {
                    T = e.T, X1 = X(e.X1, e.Y1), Y1 = Y(e.X1, e.Y1), X2 = X(e.X2, e.Y2), Y2 = Y(e.X2, e.Y2),
                    H = e.H, R = e.R, Rot = e.T == 'T' && rot != 0 ? StairGen.Readable(e.Rot + rot) : e.Rot, Ang = e.Ang + rot, Sc = e.Sc, Lf = e.Lf,
                    Pts = e.Pts == null ? null : e.Pts.Select(q => new[] { X(q[0], q[1]), Y(q[0], q[1]) }).ToList(),
                    Cl = e.Cl, Ly = ly, Lt = e.Lt, S = e.S, Pat = e.Pat, K = e.K, Ha = e.Ha, Va = e.Va, Bold = e.Bold
                });
            }
            int n;
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                n = Acad.Emit(tr, db, Acad.ModelSpace(tr, db), g, at.X, at.Y).Count;
                tr.Commit();
            }
            return n;
        }
    }
}
