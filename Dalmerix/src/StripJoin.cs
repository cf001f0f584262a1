/*
 * Measures how much two strips share wherever their plan boxes overlap. Each such pair is sampled
 * on a square grid over the box intersection, summing common concrete depth, common lining
 * thickness and form area covered by the other strip. Pairs above small thresholds are counted and
 * added to one JoinResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using A = Autodesk.AutoCAD.ApplicationServices.Application;

namespace TorvoLia
{
    public static class StripJoin
    {
        /// <summary>Hai hộp bao có giao nhau không.</summary>
        static bool Overlap(double[] a, double[] b)
        { return a[0] < b[2] && b[0] < a[2] && a[1] < b[3] && b[1] < a[3]; }
        public static JoinResult Compute(List<StripGeo> gs)
        {
            var R = new JoinResult();
            for (int i = 0; i < gs.Count; i++) for (int j = i + 1; j < gs.Count; j++)
            {
                var a = gs[i]; var b = gs[j];
                var ba = a.Box(a.el); var bb = b.Box(b.el);
                if (Overlap(ba, bb))
                {
                    // Grid step is the narrower width divided by 80, kept within 5..25: width 1000
                    // gives 12.5, 3000 gives 25, 200 gives 5.
                    double grid = Math.Max(5, Math.Min(25, Math.Min(a.B, b.B) / 80)); double vol = 0, vlot = 0, vform = 0;
                    double x0 = Math.Max(ba[0], bb[0]), x1 = Math.Min(ba[2], bb[2]), y0 = Math.Max(ba[1], bb[1]), y1 = Math.Min(ba[3], bb[3]);
                    // Samples cell centres; each hit adds the overlap of the two vertical
                    // intervals times the cell area grid².
                    for (double x = x0 + grid / 2; x < x1; x += grid) for (double y = y0 + grid / 2; y < y1; y += grid)
                    {
                        double u0, u1, v0, v1;
                        if (a.Solid(x, y, 0, out u0, out u1) && b.Solid(x, y, 0, out v0, out v1))
                            vol += Math.Max(0, Math.Min(u1, v1) - Math.Max(u0, v0)) * grid * grid;
                        // Lining overlap uses each strip's band from z0 - tl up to z0, and is
                        // skipped when the first strip has no lining.
                        if (a.tl > 0 && a.InLot(x, y) && b.InLot(x, y))
                            vlot += Math.Max(0, Math.Min(a.z0, b.z0) - Math.Max(a.z0 - a.tl, b.z0 - b.tl)) * grid * grid;
                    }
                    // Each strip's form samples are tested against the other strip; sm[2..3] is
                    // the sampled interval and sm[4] its weight, so t * sm[4] is the covered
                    // amount.
                    foreach (var side in new[] { a, b })
                    {
                        var from = side == a ? b : a;
                        double u0, u1;
                        foreach (var sm in side.FormSamples(grid))
                        {
                            // Inside the other's solid, the covered part is the overlap of the two
                            // intervals; otherwise, for strip a only, OnFace is tried with sm[5]
                            // and sm[6].
                            double t = from.Solid(sm[0], sm[1], .5, out u0, out u1) ? Math.Max(0, Math.Min(sm[3], u1) - Math.Max(sm[2], u0))
                                : (side == a && from.OnFace(sm[0], sm[1], sm[5], sm[6], out u0, out u1) ? Math.Max(0, Math.Min(sm[3], u1) - Math.Max(sm[2], u0)) : 0);
                            vform += t * sm[4];
                        }
                    }
                    // Pairs below these thresholds add nothing and are not counted; volumes are
                    // divided by 1e9 and form by 1e6.
                    if (vol > 1000 || vlot > 1000 || vform > 100)
                    {
                        R.Count++; R.Concrete += vol / 1e9; R.Lining += vlot / 1e9; R.Form += vform / 1e6;
                    }
                }
            }
            return R;
        }
    }
}
