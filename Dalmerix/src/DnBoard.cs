using System;
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    /// <summary>
    /// Collision board for placing labels on a plan without overlap. Everything taken is kept as
    /// an oriented rectangle (centre, axis, half sizes); a label is tried at candidate spots
    /// (position, horizontal alignment 0 left / 1 centre / 2 right, rotation in radians, text
    /// middle-aligned vertically as DnCad.Text draws it) and takes the first free one.
    /// </summary>
    public class DnBoard
    {
        class Box { public DnPt C, U; public double Hu, Hv; }
        readonly List<Box> boxes = new List<Box>();

        /// <summary>Axis-aligned area x0, y0, x1, y1.</summary>
        public void Add(double x0, double y0, double x1, double y1)
        {
            boxes.Add(new Box { C = new DnPt((x0 + x1) / 2, (y0 + y1) / 2), U = new DnPt(1, 0), Hu = Math.Abs(x1 - x0) / 2, Hv = Math.Abs(y1 - y0) / 2 });
        }
        /// <summary>Square of half size r around a symbol.</summary>
        public void AddAt(DnPt p, double r) { boxes.Add(new Box { C = p, U = new DnPt(1, 0), Hu = r, Hv = r }); }
        /// <summary>Rectangle centred at c, half length hl along dir and half width hw across.</summary>
        public void AddRect(DnPt c, DnPt dir, double hl, double hw)
        {
            DnPt u = dir.Unit; if (u.Len < 0.5) u = new DnPt(1, 0);
            boxes.Add(new Box { C = c, U = u, Hu = Math.Abs(hl), Hv = Math.Abs(hw) });
        }

        /// <summary>True when the axis-aligned box x0, y0, x1, y1 touches nothing taken.</summary>
        public bool Free(double[] b)
        {
            var q = new Box { C = new DnPt((b[0] + b[2]) / 2, (b[1] + b[3]) / 2), U = new DnPt(1, 0), Hu = Math.Abs(b[2] - b[0]) / 2, Hv = Math.Abs(b[3] - b[1]) / 2 };
            return FreeBox(q);
        }

        /// <summary>
        /// Index of the first free candidate for the label, which is then taken; −1 when every
        /// candidate collides (nothing is taken).
        /// </summary>
        public int Place(string s, double th, List<Tuple<DnPt, int, double>> cands)
        {
            for (int i = 0; i < cands.Count; i++)
            {
                Box b = TextObb(s, cands[i].Item1, th, cands[i].Item2, cands[i].Item3);
                if (FreeBox(b)) { boxes.Add(b); return i; }
            }
            return -1;
        }

        /// <summary>Takes the label's area whether or not it is free.</summary>
        public void Take(string s, DnPt at, double th, int h, double rot) { boxes.Add(TextObb(s, at, th, h, rot)); }

        /// <summary>Axis-aligned extents x0, y0, x1, y1 of a label as Place measures it.</summary>
        public static double[] TextBox(string s, DnPt at, double th, int h, double rot)
        {
            Box b = TextObb(s, at, th, h, rot);
            DnPt v = b.U.Perp;
            double ex = Math.Abs(b.U.X) * b.Hu + Math.Abs(v.X) * b.Hv, ey = Math.Abs(b.U.Y) * b.Hu + Math.Abs(v.Y) * b.Hv;
            return new[] { b.C.X - ex, b.C.Y - ey, b.C.X + ex, b.C.Y + ey };
        }

        /// <summary>
        /// Spots around a symbol at each distance: right, left, above, below, then the four
        /// diagonals; text that sits left of the symbol is right-aligned.
        /// </summary>
        public static List<Tuple<DnPt, int, double>> Around(DnPt p, double th, double[] radii)
        {
            var r = new List<Tuple<DnPt, int, double>>();
            foreach (double d in radii)
            {
                // Above and below, the text middle sits a fifth of the text height further out;
                // diagonal spots are pulled in to 0.75 of the distance on each axis.
                double dv = d + th * 0.2, dg = d * 0.75;
                r.Add(Tuple.Create(p + new DnPt(d, 0), 0, 0.0));
                r.Add(Tuple.Create(p + new DnPt(-d, 0), 2, 0.0));
                r.Add(Tuple.Create(p + new DnPt(0, dv), 1, 0.0));
                r.Add(Tuple.Create(p + new DnPt(0, -dv), 1, 0.0));
                r.Add(Tuple.Create(p + new DnPt(dg, dg), 0, 0.0));
                r.Add(Tuple.Create(p + new DnPt(-dg, dg), 2, 0.0));
                r.Add(Tuple.Create(p + new DnPt(dg, -dg), 0, 0.0));
                r.Add(Tuple.Create(p + new DnPt(-dg, -dg), 2, 0.0));
            }
            return r;
        }

        /// <summary>
        /// Centred spots along segment a-b at off to either side, middle first, text turned along
        /// the segment and kept readable (within ±90°).
        /// </summary>
        public static List<Tuple<DnPt, int, double>> Along(DnPt a, DnPt b, double off)
        {
            var r = new List<Tuple<DnPt, int, double>>();
            DnPt d = b - a;
            double rot = d.Len < 1e-9 ? 0 : d.Ang;
            if (rot > Math.PI / 2 + 1e-6) rot -= Math.PI; else if (rot < -Math.PI / 2 + 1e-6) rot += Math.PI;
            DnPt n = DnPt.Dir(rot).Perp;
            foreach (double t in new[] { 0.5, 0.35, 0.65, 0.2, 0.8 })
                foreach (int sd in new[] { 1, -1 })
                    r.Add(Tuple.Create(a + d * t + n * (sd * off), 1, rot));
            return r;
        }

        // Text width is estimated at 0.56 of the height per character (DnCad.Text uses width
        // factor 0.8), with a margin of 0.15 of the height all round.
        static Box TextObb(string s, DnPt at, double th, int h, double rot)
        {
            double w = Math.Max(th, 0.56 * th * (s ?? "").Length), pad = 0.15 * th;
            DnPt u = DnPt.Dir(rot);
            double cx = h == 0 ? w / 2 : h == 2 ? -w / 2 : 0;
            return new Box { C = at + u * cx, U = u, Hu = w / 2 + pad, Hv = th / 2 + pad };
        }

        bool FreeBox(Box q) { return !boxes.Any(b => Hit(b, q)); }

        // Separating-axis test of two oriented rectangles.
        static bool Hit(Box a, Box b)
        {
            DnPt d = b.C - a.C, av = a.U.Perp, bv = b.U.Perp;
            foreach (DnPt ax in new[] { a.U, av, b.U, bv })
            {
                double ra = a.Hu * Math.Abs(DnPt.Dot(a.U, ax)) + a.Hv * Math.Abs(DnPt.Dot(av, ax));
                double rb = b.Hu * Math.Abs(DnPt.Dot(b.U, ax)) + b.Hv * Math.Abs(DnPt.Dot(bv, ax));
                if (Math.Abs(DnPt.Dot(d, ax)) >= ra + rb) return false;
            }
            return true;
        }
    }
}
