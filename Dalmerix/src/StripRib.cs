/*
 * Computes end values RbL and RbR for each strip without Spans whose matching "bang" item has a
 * positive "bs". An end that meets a collinear ribbed strip gets 0. Otherwise the nearest
 * perpendicular ribbed strip crossing that end within ext sets the value, or ext - bs/2 applies if
 * none does. Every result is capped at half the length minus 100 and rounded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using A = Autodesk.AutoCAD.ApplicationServices.Application;

namespace TorvoLia
{
    public static class StripRib
    {
        public static void Assign(Project prj, List<StripInst> strips)
        {
            var ribs = new List<Tuple<StripInst, Mong>>();
            foreach (var st in strips.Where(x => x.Spans == null))
            {
                // Matches OrigName when set, else Name, ignoring case; if nothing matches, a
                // second pass tries Name alone.
                var b = prj.Items.FirstOrDefault(i => i.Type == "bang" && string.Equals(i.OrigName ?? i.Name, st.Name, StringComparison.OrdinalIgnoreCase))
                        ?? prj.Items.FirstOrDefault(i => i.Type == "bang" && string.Equals(i.Name, st.Name, StringComparison.OrdinalIgnoreCase));
                // Reset before matching, so strips without a ribbed item end with 0 at both ends.
                st.RbL = st.RbR = 0;
                if (b != null && b.P["bs"] > 0) ribs.Add(Tuple.Create(st, b));
            }
            foreach (var r in ribs)
            {
                var A = r.Item1;
                double ca = Math.Cos(A.Rot), sa = Math.Sin(A.Rot);
                double bs = r.Item2.P["bs"], ext = r.Item2.P["ext"];
                foreach (int side in new[] { -1, 1 })
                {
                    // End point of this strip: side -1 is the left end, +1 the right, half the
                    // length from the centre along Rot.
                    double ex = A.X + side * A.L / 2 * ca, ey = A.Y + side * A.L / 2 * sa;
                    bool hasBeam = false;
                    // need tracks the nearest perpendicular hit; cap starts at ext minus half this
                    // strip's bs, e.g. ext 600 and bs 200 give 500.
                    double need = double.MaxValue, cap = Math.Max(0, ext - bs / 2);
                    foreach (var o in ribs) if (!ReferenceEquals(o, r))
                    {
                        var B = o.Item1;
                        double cb = Math.Cos(B.Rot), sb_ = Math.Sin(B.Rot);
                        // par is the sine and per the cosine of the angle between the strips; 0.02
                        // allows about 1.1 degrees either way.
                        double par = ca * sb_ - sa * cb, per = ca * cb + sa * sb_;
                        if (Math.Abs(par) < 0.02) // song song: nối đầu thì không có mố
                        {
                            // Distance of B's centre from A's axis; only collinear strips, within
                            // 5, can meet end to end.
                            double perp0 = Math.Abs(-(B.X - A.X) * sa + (B.Y - A.Y) * ca);
                            if (perp0 > 5) continue;
                            foreach (int sb in new[] { -1, 1 })
                            {
                                double fx = B.X + sb * B.L / 2 * cb, fy = B.Y + sb * B.L / 2 * sb_;
                                if (Math.Abs(fx - ex) < 5 && Math.Abs(fy - ey) < 5) hasBeam = true;
                            }
                            continue;
                        }
                        if (Math.Abs(per) >= 0.02) continue;               // không vuông góc, bỏ qua
                        double s = (B.X - A.X) * ca + (B.Y - A.Y) * sa;
                        // s projects B's centre onto A's axis, so alongA is the distance from this
                        // end inward to B; e.g. L 6000, side +1, s 2800 gives 200, and with B's bs
                        // 200 the cap becomes 100.
                        double alongA = A.L / 2 - side * s;
                        if (alongA < -1 || alongA > ext + 50) continue;
                        // kiểm tra hình chiếu có cắt biên dầm kia không
                        double perp = (A.X + s * ca - B.X) * cb + (A.Y + s * sa - B.Y) * sb_;
                        // The crossing point must lie within B's half-length plus 1, otherwise B
                        // passes beside this end.
                        if (Math.Abs(perp) > B.L / 2 + 1) continue;
                        if (alongA < need) { need = alongA; cap = Math.Max(0, alongA - o.Item2.P["bs"] / 2); }
                    }
                    // A collinear neighbour meeting this end sets the value to 0 regardless of any
                    // perpendicular hit.
                    if (hasBeam) cap = 0;
                    // The value never exceeds L/2 - 100 and is rounded to a whole unit.
                    cap = Math.Round(Math.Min(cap, A.L / 2 - 100));
                    if (side < 0) A.RbL = cap; else A.RbR = cap;
                }
            }
        }
    }
}
