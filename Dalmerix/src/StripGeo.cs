/*
 * Models one strip-footing segment in a local frame where s runs along the segment axis and t runs
 * across it. The insertion point X, Y maps to s = 0, t = es, and the footprint spans t from -B/2
 * to B/2. The constructor reads the section, Local and World convert between drawing and local
 * coordinates, and Height gives the top profile across the width, lowering the rib to h2 outside
 * its span. Solid, InLot, Box and OnFace answer point queries against that profile, and
 * FormSamples yields formwork patches along the vertical faces.
 */
using System;
using System.Collections.Generic;

namespace TorvoLia
{
    /// <summary>Hình học một đoạn móng băng: hệ trục cục bộ (s dọc, t ngang), chiều cao mặt cắt, khối đặc, mẫu ván khuôn.</summary>
    public class StripGeo
    {
        public Mong It;
        /// <summary>
        /// Section values are read from the parameters: B is the width, h1 the edge height, h2 the
        /// height where the slope meets the rib or ridge, bs the rib width, and H the rib top. sR0
        /// and sR1 bound the rib along s.
        /// </summary>
        public double X, Y, L, B, h1, h2, bs, es, H, z0, tl, el, sR0, sR1;
        /// <summary>
        /// u is the axis direction and n its left normal. rL to rR is the rib band in t, and wL and
        /// wR are the sloped widths on either side of it.
        /// </summary>
        double ux, uy, nx, ny, rL, rR, wL, wR;
        bool rib;

        public StripGeo(Mong it, StripInst s)
        {
            var m = it.P;
            It = it;
            X = s.X; Y = s.Y; L = s.L;
            ux = Math.Cos(s.Rot); uy = Math.Sin(s.Rot);
            nx = -uy; ny = ux;
            B = m["B"];
            h1 = m["h1"];
            // h2 is clamped so the slope never falls towards the rib or ridge.
            h2 = Math.Max(h1, m["h2"]);
            bs = m["bs"];
            es = it.V("es");
            rib = bs > 0;
            // Without a rib the top is h2; with one, the top is at least h2.
            H = rib ? Math.Max(m["H"], h2) : h2;
            rL = es - bs / 2; rR = es + bs / 2;
            wL = rL + B / 2; wR = B / 2 - rR;
            // The base level is scaled by 1000, and every bottom returned by this class is z0.
            z0 = m["cotDay"] * 1000d;
            tl = Ctx.G("tl");
            el = Ctx.G("el");
            // The rib stops RbL and RbR short of the segment ends.
            sR0 = -L / 2 + s.RbL;
            sR1 = L / 2 - s.RbR;
        }

        bool RibAt(double s) { return s >= sR0 - 1e-6 && s <= sR1 + 1e-6; }

        // Ngoài đoạn có sườn: phần sườn chỉ cao tới h2
        public double Height(double s, double t)
        {
            double h = Height(t);
            if (rib && !RibAt(s) && t >= rL && t <= rR) h = h2;
            return h;
        }

        public void Local(double x, double y, out double s, out double t)
        {
            double dx = x - X, dy = y - Y;
            // Projects onto the axis and the normal, then adds es so that the insertion point
            // lands at t = es.
            s = dx * ux + dy * uy;
            t = dx * nx + dy * ny + es;
        }

        public void World(double s, double t, out double x, out double y)
        {
            double n = t - es;
            x = X + s * ux + n * nx;
            y = Y + s * uy + n * ny;
        }

        /// <summary>
        /// Outside the width the height is 0. With a rib, the band rL to rR is at H, and each wing
        /// rises linearly from h1 at the outer edge to h2 at the rib face. A wing narrower than 1
        /// unit returns H. For example, B = 1000, es = 0, bs = 400, h1 = 300 and h2 = 500 give wL =
        /// 300, and t = -350 yields 300 + 200·150/300 = 400.
        /// </summary>
        public double Height(double t)
        {
            if (t < -B / 2 - 1e-6 || t > B / 2 + 1e-6) return 0;
            if (rib)
            {
                if (t >= rL && t <= rR) return H;
                if (t < rL) return wL >= 1 ? h1 + (h2 - h1) * (t + B / 2) / wL : H;
                return wR >= 1 ? h1 + (h2 - h1) * (B / 2 - t) / wR : H;
            }
            // Without a rib, the two slopes meet at a ridge at t = es.
            if (t <= es)
            {
                double w = es + B / 2;
                return w < 1 ? h2 : h1 + (h2 - h1) * (t + B / 2) / w;
            }
            double wr = B / 2 - es;
            return wr < 1 ? h2 : h1 + (h2 - h1) * (B / 2 - t) / wr;
        }

        public bool Solid(double x, double y, double shrink, out double bot, out double top)
        {
            double s, t;
            Local(x, y, out s, out t);
            bot = z0; top = z0;
            // shrink insets the footprint on every side; a point outside it gets bottom = top =
            // z0.
            if (Math.Abs(s) > L / 2 - shrink || Math.Abs(t) > B / 2 - shrink) return false;
            top = z0 + Height(s, t);
            return true;
        }

        public bool InLot(double x, double y)
        {
            double s, t;
            Local(x, y, out s, out t);
            // el widens the footprint on every side.
            return Math.Abs(s) <= L / 2 + el && Math.Abs(t) <= B / 2 + el;
        }

        /// <summary>Khung bao {xmin, ymin, xmax, ymax} nới thêm grow.</summary>
        public double[] Box(double grow)
        {
            // Transforms the four grown corners and takes their axis-aligned extent, so a rotated
            // segment gets a larger box.
            double x0 = 1e18, y0 = 1e18, x1 = -1e18, y1 = -1e18;
            double x, y;
            foreach (int i in new[] { -1, 1 })
                foreach (int j in new[] { -1, 1 })
                {
                    World(i * (L / 2 + grow), j * (B / 2 + grow), out x, out y);
                    x0 = Math.Min(x0, x); x1 = Math.Max(x1, x);
                    y0 = Math.Min(y0, y); y1 = Math.Max(y1, y);
                }
            return new[] { x0, y0, x1, y1 };
        }

        /// <summary>Điểm nằm trên mặt bên, pháp tuyến ngoài trùng (wx, wy).</summary>
        public bool OnFace(double x, double y, double wx, double wy, out double bot, out double top)
        {
            double s, t;
            Local(x, y, out s, out t);
            bot = z0; top = z0;
            double fx = 0, fy = 0, h = 0;
            bool hit = false;
            // A point within 1 unit of a long face counts as on it. Long faces are tested before
            // end faces, so they win at corners, and heights are sampled 0.001 inside the face.
            if (Math.Abs(s) <= L / 2 + 1)
            {
                if (Math.Abs(t + B / 2) < 1) { fx = -nx; fy = -ny; h = Height(s, -B / 2 + 0.001); hit = true; }
                else if (Math.Abs(t - B / 2) < 1) { fx = nx; fy = ny; h = Height(s, B / 2 - 0.001); hit = true; }
            }
            if (!hit && Math.Abs(t) <= B / 2 + 1)
            {
                double tc = Math.Max(-B / 2 + 0.001, Math.Min(B / 2 - 0.001, t));
                if (Math.Abs(s + L / 2) < 1) { fx = -ux; fy = -uy; h = Height(s, tc); hit = true; }
                else if (Math.Abs(s - L / 2) < 1) { fx = ux; fy = uy; h = Height(s, tc); hit = true; }
            }
            // The face's outward normal must reach a dot product of 0.99 with (wx, wy), which
            // assumes (wx, wy) has unit length.
            if (!hit || fx * wx + fy * wy < 0.99) return false;
            top = z0 + h;
            return true;
        }

        /// <summary>Mẫu ván khuôn bước ds: {x, y, đáy, đỉnh, ds, pháp tuyến x, pháp tuyến y}.</summary>
        public IEnumerable<double[]> FormSamples(double ds)
        {
            // Each sample is centred on a patch of width ds, starting half a step from the face
            // end; for example, L = 1200 and ds = 300 give s = -450, -150, 150 and 450.
            double x, y;
            // Hai mặt dọc
            foreach (double t in new[] { -B / 2, B / 2 })
            {
                double sg = t < 0 ? -1 : 1;
                for (double s = -L / 2 + ds / 2; s < L / 2; s += ds)
                {
                    double h = Height(s, t < 0 ? t + 0.001 : t - 0.001);
                    World(s, t, out x, out y);
                    yield return new[] { x, y, z0, z0 + h, ds, sg * nx, sg * ny };
                }
            }
            // Hai mặt bên của sườn, phần trên h2
            if (rib)
            {
                // Rib side faces are emitted only where the wing is at least 1 unit wide. A
                // narrower wing returns H at the outer edge, so the long-face samples already
                // reach the rib top.
                foreach (double t in new[] { wL >= 1 ? rL : double.NaN, wR >= 1 ? rR : double.NaN })
                {
                    if (double.IsNaN(t) || H <= h2) continue;
                    double sg = t < es ? -1 : 1;
                    for (double s = sR0 + ds / 2; s < sR1; s += ds)
                    {
                        World(s, t, out x, out y);
                        yield return new[] { x, y, z0 + h2, z0 + H, ds, sg * nx, sg * ny };
                    }
                }
            }
            // Hai đầu sườn khi sườn ngắn hơn đoạn móng
            if (rib && H > h2)
            {
                // Rib end faces above h2 are emitted only when the rib stops more than 1 unit
                // short of the segment end.
                foreach (double s in new[] { sR0 > -L / 2 + 1 ? sR0 : double.NaN, sR1 < L / 2 - 1 ? sR1 : double.NaN })
                {
                    if (double.IsNaN(s)) continue;
                    double sg = s < 0 ? -1 : 1;
                    for (double t = rL + ds / 2; t < rR; t += ds)
                    {
                        World(s, t, out x, out y);
                        yield return new[] { x, y, z0 + h2, z0 + H, ds, sg * ux, sg * uy };
                    }
                }
            }
            // Hai mặt đầu
            foreach (double s in new[] { -L / 2, L / 2 })
            {
                for (double t = -B / 2 + ds / 2; t < B / 2; t += ds)
                {
                    World(s, t, out x, out y);
                    double sg = s < 0 ? -1 : 1;
                    // End faces follow the full profile; where the rib is inset, the rib band at
                    // the end is only h2 high.
                    yield return new[] { x, y, z0, z0 + Height(s, t), ds, sg * ux, sg * uy };
                }
            }
        }
    }
}
