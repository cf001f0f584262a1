/*
 * Builds an in-memory list of drawing records (lines, polylines, circles, text, hatches,
 * dimensions and numbered keys), each tagged with a one-character type and a layer name, for a
 * later step to read from Es. Low-level adders such as L, P, C, D, T, Hatch, DimH, DimV and Key
 * append the records, and higher-level helpers build leaders, shelves, callout stacks, tag rows,
 * axis bubbles, elevation marks and rebar shapes out of those adders. Symbol and text sizes are
 * multiplied by S when each record is created, so changing S affects only records added
 * afterwards. After drawing, Enlarge and Translate rewrite every stored record in place, and
 * Bounds measures the result. The callout methods also write each Co's Ly, so callers see the
 * shelf heights that were chosen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Interop;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Linq;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
namespace TorvoLia
{
    public class Dwg
    {
        /// <summary>
        /// Scale factor applied to text heights, tick sizes, gaps and label widths as records are
        /// created; geometry coordinates passed in are not multiplied by it.
        /// </summary>
        public double S;
        /// <summary>
        /// Every record produced by this instance, in creation order; Enlarge, Translate and Bounds
        /// walk this list.
        /// </summary>
        public System.Collections.Generic.List<E> Es = new System.Collections.Generic.List<E>();
        /// <summary>
        /// Axis bubble proportions in unscaled units: diameter, gap between the two rings, length
        /// of the outer ticks, and text height. AxisBubble and BubR multiply them by S.
        /// </summary>
        public double BubD = 8.0,
        BubGap = 0.6,
        BubTick = 2.0,
        BubTxt = 3.5;
        public Dwg(double s = 1)
        {
            S = s;
        }
        /// <summary>
        /// Adds one straight segment as a type 'L' record, with its two endpoints in X1/Y1 and
        /// X2/Y2.
        /// </summary>
        public void L(double x1, double y1, double x2, double y2, string ly = "BT", string lt = null)
        {
            Es.Add(new E() {
                T = 'L',
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                Ly = ly,
                Lt = lt
            });
        }

        /// <summary>
        /// Copies only the x and y of each input point, so extra coordinates are dropped and later
        /// changes to the caller's arrays do not reach the record. A point is skipped when it lies
        /// within 0.01 of the previously kept point in both x and y. If fewer than two points
        /// remain, nothing is added. Only consecutive repeats are removed: a closing point equal to
        /// the first is kept.
        /// </summary>
        public void P(System.Collections.Generic.IList<double[]> pts, bool cl, string ly = "BT", string lt = null)
        {
            var q = new System.Collections.Generic.List<double[]>();
            foreach (var p in pts)
            {
                if (q.Count > 0)
                {
                    var prev = q[q.Count - 1];
                    if (System.Math.Abs(prev[0] - p[0]) < 0.01 && System.Math.Abs(prev[1] - p[1]) < 0.01)
                        continue;
                }
                q.Add(new[] {
                    p[0],
                    p[1]
                });
            }
            if (q.Count > 1)
                Es.Add(new E() {
                    T = 'P',
                    Pts = q,
                    Cl = cl,
                    Ly = ly,
                    Lt = lt
                });
        }

        /// <summary>
        /// Returns the four corners in the order (x1,y1), (x2,y1), (x2,y2), (x1,y2); the caller
        /// decides whether the outline is closed.
        /// </summary>
        public static System.Collections.Generic.List<double[]> Rect(double x1, double y1, double x2, double y2)
        {
            return new System.Collections.Generic.List<double[]>() {
                new[] {
                    x1,
                    y1
                },
                new[] {
                    x2,
                    y1
                },
                new[] {
                    x2,
                    y2
                },
                new[] {
                    x1,
                    y2
                }
            };
        }

        /// <summary>
        /// Closed rectangular polyline; a zero-width or zero-height rectangle collapses through P's
        /// duplicate filter and may produce no record.
        /// </summary>
        public void R(double x1, double y1, double x2, double y2, string ly = "BT", string lt = null)
        {
            P(Rect(x1, y1, x2, y2), true, ly, lt);
        }

        /// <summary>
        /// Circle outline stored as type 'C', with the centre in X1/Y1 and the radius in R.
        /// </summary>
        public void C(double x, double y, double r, string ly = "BT", string lt = null)
        {
            Es.Add(new E() {
                T = 'C',
                X1 = x,
                Y1 = y,
                R = r,
                Ly = ly,
                Lt = lt
            });
        }

        /// <summary>
        /// Stores a type 'D' record with centre and radius, by default on layer THEP; unlike C, it
        /// takes no line type.
        /// </summary>
        public void D(double x, double y, double r, string ly = "THEP")
        {
            Es.Add(new E() {
                T = 'D',
                X1 = x,
                Y1 = y,
                R = r,
                Ly = ly
            });
        }

        /// <summary>
        /// The radius never drops below 0.55*S, so thin bars stay visible at large scales; e.g. d =
        /// 10, S = 20 gives max(5, 11) = 11.
        /// </summary>
        public void Bar(double x, double y, double d)
        {
            D(x, y, System.Math.Max(d / 2.0, 0.55 * S), "THEP");
        }

        /// <summary>
        /// Text height h is stored already multiplied by S, so callers pass sheet-size heights such
        /// as 2.5 or 5. ha and va are alignment codes that Bounds reads ('l'/'c'/'r' and
        /// 'b'/'m'/'t'). Rot is in degrees.
        /// </summary>
        public void T(double x, double y, string s, double h, char ha = 'l', char va = 'b', double rot = 0.0, string ly = "TEXT", bool boldN = false)
        {
            Es.Add(new E() {
                T = 'T',
                X1 = x,
                Y1 = y,
                S = s,
                H = h * S,
                Ha = ha,
                Va = va,
                Rot = rot,
                Ly = ly,
                Bold = boldN
            });
        }

        /// <summary>
        /// Stores a type 'X' record holding a two-coordinate copy of the boundary; the pattern
        /// scale is multiplied by S and the angle is kept as given.
        /// </summary>
        public void Hatch(System.Collections.Generic.IList<double[]> poly, string pat, double sc, double ang = 0.0, string ly = "HATCH")
        {
            Es.Add(new E() {
                T = 'X',
                Pts = poly.Select(p => new[] {
                    p[0],
                    p[1]
                }).ToList(),
                Pat = pat,
                Sc = sc * S,
                Ang = ang,
                Ly = ly
            });
        }

        /// <summary>
        /// Draws a rectangle on layer LOT and fills the same rectangle with AR-CONC at base scale
        /// 0.028. y2 defaults to 0, so calling it with three arguments runs the area down to y = 0.
        /// </summary>
        public void HatchLot(double x1, double y1, double x2, double y2 = 0)
        {
            R(x1, y1, x2, y2, "LOT");
            Hatch(Rect(x1, y1, x2, y2), "AR-CONC", 0.028, 0, "HATCH");
        }

        /// <summary>
        /// Draws a leader from (px,py) to (xEnd,y), then a shelf ending at xEnd. The fixed label
        /// sits above the shelf, and the grade from the context sits below it only when that grade
        /// is non-empty.
        /// </summary>
        public void LotNote(double px, double py, double xEnd, double y)
        {
            string lot = "BÊ TÔNG LÓT", grade = (Ctx.GS("btLot") ?? "").ToUpper(CultureInfo.CurrentCulture);
            // The shelf width follows the longer of the two strings at 1.25*S per character plus
            // 1.5*S of margin; e.g. S = 1 and a 10-character string give 14.0.
            double w = 1.25 * S * System.Math.Max(lot.Length, grade.Length) + 1.5 * S, x2 = xEnd - w;
            L(px, py, xEnd, y, "KT");
            L(x2, y, xEnd, y, "KT");
            T(x2 + 0.5 * S, y + 0.8 * S, lot, 2.5,'l','b',0,"TEXT",false);
            if (grade != "")
                T(x2 + 0.5 * S, y - 0.8 * S, grade, 2.5,'l','t',0,"TEXT",false);
        }

        /// <summary>
        /// Spans shorter than 1 unit are silently dropped. X1/X2 are the measured x positions, Y1
        /// is the reference y and Y2 is the y passed as yd; Bounds uses the side of Y2 relative to
        /// Y1.
        /// </summary>
        public void DimH(double x1, double x2, double yr, double yd)
        {
            if (System.Math.Abs(x2 - x1) < 1)
                return;
            Es.Add(new E() {
                T = 'H',
                X1 = x1,
                X2 = x2,
                Y1 = yr,
                Y2 = yd,
                Ly = "KT"
            });
        }

        /// <summary>
        /// Vertical counterpart of DimH with x and y swapped: Y1/Y2 are the measured points, X1 is
        /// the reference x and X2 is xd, and spans under 1 unit are skipped.
        /// </summary>
        public void DimV(double y1, double y2, double xr, double xd)
        {
            if (System.Math.Abs(y2 - y1) < 1)
                return;
            Es.Add(new E() {
                T = 'V',
                Y1 = y1,
                Y2 = y2,
                X1 = xr,
                X2 = xd,
                Ly = "KT"
            });
        }

        /// <summary>
        /// Dimensions each consecutive pair of xs, so n values give up to n-1 dimensions. An empty
        /// or single-value list draws nothing, and pairs closer than 1 unit are skipped by DimH.
        /// </summary>
        public void ChainH(System.Collections.Generic.IList<double> xs, double yr, double yd)
        {
            for (int i = 0; i + 1 < xs.Count; i++)
                DimH(xs[i], xs[i + 1], yr, yd);
        }

        /// <summary>
        /// Same chaining as ChainH, along y.
        /// </summary>
        public void ChainV(System.Collections.Generic.IList<double> ys, double xr, double xd)
        {
            for (int i = 0; i + 1 < ys.Count; i++)
                DimV(ys[i], ys[i + 1], xr, xd);
        }

        /// <summary>
        /// Values within 0.0005 of zero print as "±0.000", which keeps a tiny negative from showing
        /// as a signed zero. Positive values get an explicit "+"; negatives keep the "-" from
        /// formatting. E.g. 1.25 gives "+1.250" and -0.3 gives "-0.300". The invariant culture
        /// forces a dot as the decimal separator.
        /// </summary>
        public static string FmtElev(double v)
        {
            if (System.Math.Abs(v) < 0.0005)
                return "±0.000";
            return (v > 0 ? "+" : "") + v.ToString("0.000", CultureInfo.InvariantCulture);
        }

        public void Elev(double x, double y, double val, int side = -1)
        {
            ElevText(x, y, FmtElev(val), side);
        }

        /// <summary>
        /// Draws a closed triangle with its apex at (x,y) and its top edge at g = y + 1.6*1.4*S = y
        /// + 2.24*S, plus a 6*S reference line at y. A 13*S leader runs along g toward the side
        /// given by side (-1 left, +1 right), and the text sits above it, right-aligned when going
        /// left so it ends near the symbol.
        /// </summary>
        public void ElevText(double x, double y, string txt, int side = -1)
        {
            double t = 1.4 * S, g = y + 1.6 * t;
            P(new System.Collections.Generic.List<double[]> {
                new[] {
                    x,
                    y
                },
                new[] {
                    x - t,
                    g
                },
                new[] {
                    x + t,
                    g
                }
            }, true, "KT");
            L(x - 3 * S, y, x + 3 * S, y, "KT");
            L(x, g, x + side * 13 * S, g, "KT");
            T(x + side * 1.8 * S, g + 0.6 * S, txt, 2.5, side < 0 ? 'r' : 'l','b',0,"KT",false);
        }

        /// <summary>
        /// Splits a bar label into two display lines at the first 'a' found after index 0, or, when
        /// there is none, at the first '@' after index 0. The split happens only if a 'Ø' appears
        /// before that separator; e.g. "2Ø12a200" gives "2Ø12" and "a200", while "a200" or "12@150"
        /// stay whole in up. A null label is treated as empty.
        /// </summary>
        public static void SplitLab(string lab, out string up, out string dn)
        {
            lab = lab ?? "";
            up = lab;
            dn = "";
            int i = lab.IndexOf('a');
            if (i <= 0)
                i = lab.IndexOf('@');
            if (i > 0 && lab.IndexOf('Ø') >= 0 && lab.IndexOf('Ø') < i) {
                up = lab.Substring(0, i).Trim();
                dn = lab.Substring(i).Trim();
            }
        }

        /// <summary>
        /// Label width comes from the longer of the two split lines at 1.25*S per character plus
        /// 1.6*S; e.g. "2Ø12a200" with S = 1 gives 1.25*4 + 1.6 = 6.6. Shelf, GroupTag, TagRow and
        /// Bounds all use this width so shelves and keys line up.
        /// </summary>
        public double LabW(string lab)
        {
            string up, dn;
            SplitLab(lab, out up, out dn);
            return 1.25 * S * System.Math.Max(up.Length, dn.Length) + 1.6 * S;
        }

        /// <summary>
        /// Draws a horizontal shelf one label width long from x0, to the right or to the left, and
        /// places the key at its far end with the same direction flag.
        /// </summary>
        public void Shelf(double x0, double y, object no, string lab, bool right = true)
        {
            double w = LabW(lab);
            if (right) {
                L(x0, y, x0 + w, y, "KT");
                Key(x0 + w, y, no, lab, true);
            } else {
                L(x0 - w, y, x0, y, "KT");
                Key(x0 - w, y, no, lab, false);
            }
        }

        /// <summary>
        /// 45-degree slash through (x,y), reaching 0.7*S each way, marking where a leader touches a
        /// bar.
        /// </summary>
        public void Tick(double x, double y)
        {
            double t = 0.7 * S;
            L(x - t, y - t, x + t, y + t, "KT");
        }

        /// <summary>
        /// Runs one line at y from the leftmost bar to xEdge, ticks every bar on it, then starts a
        /// right-hand shelf at xEdge. A null or empty list draws nothing.
        /// </summary>
        public void BarsTag(System.Collections.Generic.IList<double> xs, double y, double xEdge, object no, string lab)
        {
            if (xs == null || xs.Count == 0)
                return;
            L(xs.Min(), y, xEdge, y, "KT");
            foreach (double x in xs) Tick(x, y);
            Shelf(xEdge, y, no, lab);
        }

        /// <summary>
        /// Single-point callout: tick at the target, a straight leader to (lx,ly), and a right-hand
        /// shelf starting there.
        /// </summary>
        public void Callout(double tx, double ty, double lx, double ly, object no, string lab)
        {
            Tick(tx, ty);
            L(tx, ty, lx, ly, "KT");
            Shelf(lx, ly, no, lab);
        }

        /// <summary>
        /// Ticks the main point and every point in c.More, then joins them and returns the point
        /// where the caller's leader should start, or null when the points were each led straight
        /// to (toX,toY) and no further join is needed. A single point is returned as it is.
        /// </summary>
        public double[] GroupLine(Co c, double toX, double toY)
        {
            var A = new System.Collections.Generic.List<double[]> {
                new[] {
                    c.Tx,
                    c.Ty
                }
            };
            A.AddRange(c.More);
            foreach (var q in A)
                Tick(q[0], q[1]);
            if (A.Count == 1)
                return A[0];
            double x0 = A.Min(q => q[0]),
            x1 = A.Max(q => q[0]),
            y0 = A.Min(q => q[1]),
            y1 = A.Max(q => q[1]);
            // All points level within 0.5: one horizontal line, returning whichever end lies on
            // toX's side of the midpoint.
            if (y1 - y0 < 0.5) {
                L(x0, y0, x1, y0, "KT");
                return new[] {
                    toX >= (x0 + x1) / 2 ? x1 : x0,
                    y0
                };
            }
            // All points plumb within 0.5: one vertical line, returning a point on it at toY
            // clamped into [y0, y1].
            if (x1 - x0 < 0.5) {
                L(x0, y0, x0, y1, "KT");
                return new[] {
                    x0,
                    System.Math.Max(y0, System.Math.Min(y1, toY))
                };
            }
            // o and p are the first and last points when sorted by x, then by y. The group counts
            // as collinear if every point lies within 1 unit of the line o–p (cross product
            // divided by length). E.g. (0,0), (5,5.5), (10,10) gives a distance of 5/14.14 ≈ 0.35
            // for the middle point, so one line o–p is drawn.
            var o = A.OrderBy(q => q[0]).ThenBy(q => q[1]).First();
            var p = A.OrderBy(q => q[0]).ThenBy(q => q[1]).Last();
            double dx = p[0] - o[0],
            dy = p[1] - o[1],
            len = System.Math.Sqrt(dx * dx + dy * dy);
            if (len > 1 && A.All(q => System.Math.Abs((q[0] - o[0]) * dy - (q[1] - o[1]) * dx) / len < 1)) {
                L(o[0], o[1], p[0], p[1], "KT");
                double d1 = System.Math.Pow(o[0] - toX, 2) + System.Math.Pow(o[1] - toY, 2),
                d2 = System.Math.Pow(p[0] - toX, 2) + System.Math.Pow(p[1] - toY, 2);
                // On equal distances o is preferred.
                return d1 <= d2 ? o : p;
            }
            // Scattered points get individual leaders straight to the target, and null tells the
            // caller to skip its own join segment.
            foreach (var q in A)
                L(q[0], q[1], toX, toY, "KT");
            return null;
        }

        /// <summary>
        /// Drops nulls and sorts by target y, then stacks the shelf heights upward so that
        /// consecutive shelves are at least gap*S apart. E.g. Ty = 0, 3, 20 with gap 7.5 and S = 1
        /// gives Ly = 0, 7.5, 20. Ly is written back into each Co. All shelves start at the single
        /// column xCol.
        /// </summary>
        public void Callouts(System.Collections.Generic.List<Co> list, double xCol, double gap = 7.5)
        {
            list = list.Where(c => c != null).OrderBy(c => c.Ty).ToList();
            double prev = -1e18;
            foreach (var c in list) {
                c.Ly = System.Math.Max(c.Ty, prev + gap * S);
                prev = c.Ly;
            }
            foreach (var c in list) {
                if (c.More.Count == 0)
                    Callout(c.Tx, c.Ty, xCol, c.Ly, c.No, c.Lab);
                else {
                    var join = GroupLine(c, xCol, c.Ly);
                    if (join != null)
                        L(join[0], join[1], xCol, c.Ly, "KT");
                    Shelf(xCol, c.Ly, c.No, c.Lab);
                }
            }
        }

        /// <summary>
        /// Leads a set of points, laid out around an origin-centred frame of half-size hx by hy,
        /// out to tag lines offset by off*S. Points within 1 of the highest y go straight up to the
        /// top line. Points within 1 of the lowest y (but not also top points) go down to a bottom
        /// line. The remaining points go sideways to the left or right side line depending on the
        /// sign of x. When all points share one y, they are all treated as top points and no bottom
        /// tag is drawn.
        /// </summary>
        public void FrameTag(System.Collections.Generic.IList<double[]> pts, double hx, double hy, double off, object no, string lab, string labBot = null)
        {
            if (pts == null || pts.Count == 0)
                return;
            double g = off * S, lx = -hx - g, rx = hx + g, hyT = hy + g, hyB = -hy - g;
            double top = pts.Max(q => q[1]), bot = pts.Min(q => q[1]);
            var tops = pts.Where(q => q[1] > top - 1).ToList();
            var botss = pts.Where(q => q[1] < bot + 1 && q[1] <= top - 1).ToList();
            var mid = pts.Where(q => q[1] <= top - 1 && q[1] >= bot + 1).ToList();
            var hangL = mid.Where(q => q[0] < 0).ToList();
            var hangR = mid.Where(q => q[0] >= 0).ToList();
            foreach (var q in tops)
                L(q[0], q[1], q[0], hyT, "KT");
            foreach (var q in hangL)
                L(q[0], q[1], lx, q[1], "KT");
            foreach (var q in hangR)
                L(q[0], q[1], rx, q[1], "KT");
            // The top line starts at the left side line if anything hangs left, otherwise at the
            // leftmost top point, otherwise it collapses to rx. It always ends at rx, where the
            // shelf starts.
            double spanL = hangL.Count > 0 ? lx : tops.Count > 0 ? tops.Min(q => q[0]) : rx;
            L(spanL, hyT, rx, hyT, "KT");
            // Each side line drops from the top line down to its lowest hanging point, so all
            // horizontal hangers meet it.
            if (hangL.Count > 0)
                L(lx, hyT, lx, hangL.Min(q => q[1]), "KT");
            if (hangR.Count > 0)
                L(rx, hyT, rx, hangR.Min(q => q[1]), "KT");
            Shelf(rx, hyT, no, lab);
            // The bottom group gets its own line and shelf, labelled labBot when given, otherwise
            // with the same label as the top.
            if (botss.Count > 0) {
                foreach (var q in botss)
                    L(q[0], q[1], q[0], hyB, "KT");
                L(botss.Min(q => q[0]), hyB, rx, hyB, "KT");
                Shelf(rx, hyB, no, labBot ?? lab);
            }
        }

        /// <summary>
        /// Right-hand callout stack next to an outline whose right edge at a given y is given by
        /// edgeX (RightEdge produces such a function). Items are anchored at Py when it is set,
        /// otherwise at Ty, and are sorted by that anchor and then by x.
        /// </summary>
        public void CalloutsNear(System.Collections.Generic.List<Co> list, System.Func<double, double> edgeX, double off = 4, double gap = 7.5)
        {
            Func<Co, double> ay = c => double.IsNaN(c.Py) ? c.Ty : c.Py;
            list = list.Where(c => c != null).OrderBy(ay).ThenBy(c => c.Tx).ToList();
            double prev = -1e18;
            bool wide = false;
            foreach (var c in list) {
                string up, dn;
                SplitLab(c.Lab, out up, out dn);
                bool two = dn != "";
                // The gap grows by 1.45 when this label or the one below it splits into two lines;
                // e.g. gap 7.5 and S = 1 give 10.875 instead of 7.5.
                c.Ly = System.Math.Max(ay(c), prev + gap * S * (two || wide ? 1.45 : 1));
                prev = c.Ly;
                wide = two;
            }
            foreach (var c in list) {
                bool hasPier = !double.IsNaN(c.Py);
                // Without a Py anchor the edge is taken at both the target height and the shelf
                // height and the larger x is used, so the shelf clears the outline at both levels.
                double ex = hasPier ? edgeX(c.Ly) : System.Math.Max(edgeX(c.Ty), edgeX(c.Ly));
                double lx = ex + off * S;
                double bx = c.Tx, by = c.Ty;
                if (c.More.Count > 0) {
                    var join = GroupLine(c, lx, c.Ly);
                    // null from GroupLine means the leaders already reach (lx, Ly), so only the
                    // shelf is added.
                    if (join == null) {
                        Shelf(lx, c.Ly, c.No, c.Lab);
                        continue;
                    }
                    bx = join[0]; by = join[1];
                } else
                    Tick(c.Tx, c.Ty);
                // A straight leader is used for Py-anchored items or when the shelf is already
                // level with the start point. Otherwise the leader first runs horizontally to at
                // least 0.8*S past the edge and then slants up to the shelf, so the slant does not
                // cross the outline.
                if (hasPier || System.Math.Abs(c.Ly - by) < 0.5)
                    L(bx, by, lx, c.Ly, "KT");
                else {
                    double bk = System.Math.Max(bx, ex + 0.8 * S);
                    L(bx, by, bk, by, "KT");
                    L(bk, by, lx, c.Ly, "KT");
                }
                Shelf(lx, c.Ly, c.No, c.Lab);
            }
        }

        /// <summary>
        /// Left-hand mirror of CalloutsNear: it anchors on Ty only, takes the smaller of the two
        /// edgeX values, places shelves off*S to the left of it, and draws the shelves leftward.
        /// </summary>
        public void CalloutsNearL(System.Collections.Generic.List<Co> list, System.Func<double, double> edgeX, double off, double gap)
        {
            list = list.Where(c => c != null).OrderBy(c => c.Ty).ThenBy(c => c.Tx).ToList();
            double prev = -1e18;
            bool wide = false;
            foreach (var c in list) {
                string up, dn;
                SplitLab(c.Lab, out up, out dn);
                bool two = dn != "";
                c.Ly = System.Math.Max(c.Ty, prev + gap * S * (two || wide ? 1.45 : 1));
                prev = c.Ly;
                wide = two;
            }
            foreach (var c in list) {
                Tick(c.Tx, c.Ty);
                double ex = System.Math.Min(edgeX(c.Ty), edgeX(c.Ly));
                double lx = ex - off * S;
                var all = new System.Collections.Generic.List<double[]> {
                    new[] {
                        c.Tx,
                        c.Ty
                    }
                };
                all.AddRange(c.More);
                foreach (var q in c.More)
                    Tick(q[0], q[1]);
                // Points already level with the shelf (within 0.5) share one horizontal line from
                // the rightmost of them; every other point gets its own slanted leader to the
                // shelf start.
                var flat = all.Where(q => System.Math.Abs(q[1] - c.Ly) < 0.5).ToList();
                if (flat.Count > 0)
                    L(flat.Max(q => q[0]), c.Ly, lx, c.Ly, "KT");
                foreach (var q in all.Where(q => System.Math.Abs(q[1] - c.Ly) >= 0.5))
                    L(q[0], q[1], lx, c.Ly, "KT");
                Shelf(lx, c.Ly, c.No, c.Lab, false);
            }
        }

        /// <summary>
        /// Open bar shape wrapped around a bar of diameter barD at xc. It starts with a diagonal
        /// hook end, arcs over the top through 45-degree points (k ≈ cos 45°) of radius r, runs
        /// down the right side, arcs under the bottom and ends with a second diagonal hook. The
        /// hook length is max(50, 6*dia); e.g. dia 8 gives 50 and dia 10 gives 60.
        /// </summary>
        public void Tie(double xc, double yB, double yT, double dia, double barD)
        {
            double r = barD / 2 + dia / 2, k = 0.7071, hk = System.Math.Max(50, 6 * dia);
            P(new System.Collections.Generic.List<double[]> {
                new[] {
                    xc - r + hk * k,
                    yT - hk * k
                },
                new[] {
                    xc - r,
                    yT
                },
                new[] {
                    xc - r * k,
                    yT + r * k
                },
                new[] {
                    xc,
                    yT + r
                },
                new[] {
                    xc + r * k,
                    yT + r * k
                },
                new[] {
                    xc + r,
                    yT
                },
                new[] {
                    xc + r,
                    yB
                },
                new[] {
                    xc + r * k,
                    yB - r * k
                },
                new[] {
                    xc,
                    yB - r
                },
                new[] {
                    xc - r * k,
                    yB - r * k
                },
                new[] {
                    xc - r,
                    yB
                },
                new[] {
                    xc - r + hk * k,
                    yB + hk * k
                }
            }, false, "THEP");
        }

        /// <summary>
        /// Closed rectangle for the hoop, plus two hook strokes at the corner near (x0, y1). barD ≤
        /// 0 falls back to 2*dia for the radius of the imaginary corner bar.
        /// </summary>
        public void Hoop(double x0, double y0, double x1, double y1, double dia, double barD = 0)
        {
            P(Rect(x0, y0, x1, y1), true, "THEP");
            if (barD <= 0)
                barD = 2 * dia;
            double cx0 = x0 + dia / 2 + barD / 2, cy1 = y1 - dia / 2 - barD / 2, r = barD / 2 + dia / 2, k = 0.7071;
            // Hook length is max(75, 10*dia), capped at half the shorter side so it stays inside
            // the hoop; e.g. dia 10 in a 200 by 300 hoop gives min(100, 100) = 100.
            double h = System.Math.Min(System.Math.Max(75, 10 * dia), 0.5 * System.Math.Min(x1 - x0, y1 - y0));
            foreach (int s in new[] {
                1,
                -1
            }) {
                // s = 1 and s = -1 take the two points 45 degrees either side of the corner
                // centre, and each hook slants down-right at 45 degrees from there.
                double sx = cx0 + s * r * k, sy = cy1 + s * r * k;
                L(sx, sy, sx + h * k, sy - h * k, "THEP");
            }
        }

        /// <summary>
        /// Tags several point groups with shelves in stacked rows above (top) or below a horizontal
        /// edge, with all shelves running left from xLeft - 2*S. It returns the y of the last row
        /// drawn, or yEdge when there are no groups.
        /// </summary>
        public double GroupTagsL(System.Collections.Generic.List<Co> groups, bool top, double yEdge, double xLeft)
        {
            var all = groups.Where(g => g != null).Select(g => {
                var A = new System.Collections.Generic.List<double[]> {
                    new[] {
                        g.Tx,
                        g.Ty
                    }
                };
                A.AddRange(g.More);
                return new {
                    C = g,
                    P = A
                };
            }).ToList();
            // sg is the direction the legs travel (+1 up, -1 down). xc, the mean x of all points,
            // decides which way a blocked leg first sidesteps.
            double sg = top ? 1 : -1, gap = 1.8 * S;
            double xc = all.Count > 0 ? all.SelectMany(g => g.P).Average(q => q[0]) : 0;
            // A path from (x, yFrom) counts as blocked if any point of another group lies within
            // gap horizontally and not more than gap behind it in the direction of travel.
            Func<int, double, double, bool> blocked = (gi, x, yFrom) => all.Where((g, k) => k != gi).SelectMany(g => g.P)
            .Any(o => System.Math.Abs(o[0] - x) < gap && sg * (o[1] - yFrom) > -gap);
            var legs = all.Select((g, gi) => g.P.Select(q => {
                // The start is nudged 0.01 along the direction of travel before testing. A free
                // point keeps a zero-length leg, so its later vertical runs straight from the
                // point.
                if (!blocked(gi, q[0], q[1] + sg * 0.01))
                    return new[] {
                        q[0],
                        q[1],
                        q[0],
                        q[1]
                    };
                // need is the farthest distance to a point of another group in the same column
                // ahead. The sidestep is at least 2.5*S and is scaled by 1, 1.5, 2, then 2.5,
                // trying the side toward xc before the other side. It moves diagonally by the same
                // amount in x and y, and the first unblocked spot wins. If none is free, the leg
                // stays zero-length.
                double need = all.Where((h, k) => k != gi).SelectMany(h => h.P)
                .Where(o => System.Math.Abs(o[0] - q[0]) < gap && sg * (o[1] - q[1]) > 0)
                .Select(o => System.Math.Abs(o[1] - q[1])).DefaultIfEmpty(0).Max();
                double sgn = q[0] > xc + 0.01 ? -1 : 1;
                foreach (double m in new double[] { 1, 1.5, 2, 2.5 })
                    foreach (double s in new[] { sgn, -sgn }) {
                        double sh = System.Math.Max(need, 2.5 * S) * m, hx = q[0] + s * sh, yy = q[1] + sg * sh;
                        if (!blocked(gi, hx, yy))
                            return new[] {
                                q[0],
                                q[1],
                                hx,
                                yy
                            };
                    }
                return new[] {
                    q[0],
                    q[1],
                    q[0],
                    q[1]
                };
            }).ToList()).ToList();
            // Groups whose leg ends span the narrowest width get the rows nearest the edge; ties
            // go to the group whose rightmost leg end is further left.
            var order = Enumerable.Range(0, all.Count).OrderBy(i => legs[i].Max(l => l[2]) - legs[i].Min(l => l[2])).ThenBy(i => legs[i].Max(l => l[2])).ToList();
            double xw = xLeft - 2 * S, yl = yEdge;
            for (int r = 0; r < order.Count; r++) {
                // Row r sits at (4.5 + 6r)*S above the edge or (5 + 6r)*S below it; e.g. S = 1 and
                // yEdge = 100 going up give rows at 104.5, 110.5 and so on.
                yl = top ? yEdge + (4.5 + 6 * r) * S : yEdge - (5 + 6 * r) * S;
                var g = all[order[r]];
                foreach (var q in legs[order[r]]) {
                    if (q[0] != q[2] || q[1] != q[3])
                        L(q[0], q[1], q[2], q[3], "KT");
                    L(q[2], q[3], q[2], yl, "KT");
                }
                L(xw, yl, legs[order[r]].Max(l => l[2]), yl, "KT");
                Shelf(xw, yl, g.C.No, g.C.Lab, false);
            }
            return yl;
        }

        /// <summary>
        /// Draws a vertical line at x through all given y positions with a slash at each, then a
        /// horizontal lead at yLead from x to xKey and a right-hand shelf there. A null or empty
        /// list draws nothing.
        /// </summary>
        public void StirrupTag(double x, System.Collections.Generic.IList<double> ys, double yLead, double xKey, object no, string lab)
        {
            if (ys == null || ys.Count == 0)
                return;
            double t = 0.7 * S;
            L(x, ys.Min(), x, ys.Max(), "KT");
            foreach (double y in ys)
                L(x - t, y - t, x + t, y + t, "KT");
            L(x, yLead, xKey, yLead, "KT");
            Shelf(xKey, yLead, no, lab);
        }

        /// <summary>
        /// Returns a function giving the largest x of the closed polygon at height y; the last
        /// vertex is joined back to the first. E.g. the rectangle (0,0), (10,0), (10,5), (0,5)
        /// gives 10 for any y from 0 to 5. Horizontal edges count with their larger x. The points
        /// are read when the function is called, so later changes to them are seen.
        /// </summary>
        public static System.Func<double, double> RightEdge(System.Collections.Generic.IList<double[]> poly)
        {
            var pts = poly.ToList();
            return y => {
                double best = double.NegativeInfinity;
                for (int i = 0; i < pts.Count; i++) {
                    var p = pts[i];
                    var q = pts[(i + 1) % pts.Count];
                    double y0 = System.Math.Min(p[1], q[1]), y1 = System.Math.Max(p[1], q[1]);
                    if (y < y0 - 1e-6 || y > y1 + 1e-6)
                        continue;
                    double x = System.Math.Abs(q[1] - p[1]) < 1e-9 ? System.Math.Max(p[0], q[0]) : p[0] + (q[0] - p[0]) * (y - p[1]) / (q[1] - p[1]);
                    if (x > best)
                        best = x;
                }
                // Above or below the polygon, the rightmost vertex on the top or bottom level is
                // used, falling back to the overall rightmost vertex; e.g. y = 7 for the rectangle
                // above gives 10.
                if (double.IsNegativeInfinity(best)) {
                    double top = pts.Max(p => p[1]), bot = pts.Min(p => p[1]);
                    var edges = pts.Where(p => System.Math.Abs(p[1] - (y > top ? top : bot)) < 1e-6).ToList();
                    best = edges.Count > 0 ? edges.Max(p => p[0]) : pts.Max(p => p[0]);
                }
                return best;
            };
        }

        /// <summary>
        /// Tick at the target, a leader to (bx,by) and a right-hand shelf from there.
        /// </summary>
        public void Tag(double tx, double ty, double bx, double by, object no, string lab)
        {
            Tick(tx, ty);
            L(tx, ty, bx, by, "KT");
            Shelf(bx, by, no, lab);
        }

        /// <summary>
        /// Adds a type 'K' record. The label goes in S and the number, formatted with the invariant
        /// culture, goes in Pat. Va carries '0' for a forced single line, '2' when SplitLab finds a
        /// second line, else '1'. Ha 'r' means the key sits at the right end of its shelf. R and H
        /// are both 2.5*S.
        /// </summary>
        public void Key(double x, double y, object no, string lab, bool right = true, bool oneLine = false)
        {
            string up, dn;
            SplitLab(lab, out up, out dn);
            Es.Add(new E() {
                T = 'K',
                X1 = x,
                Y1 = y,
                R = 2.5 * S,
                H = 2.5 * S,
                S = lab ?? "",
                Pat = System.Convert.ToString(no, CultureInfo.InvariantCulture),
                Ly = "KT",
                Ha = right ? 'r' : 'l',
                Va = oneLine ? '0' : (dn != "" ? '2' : '1')
            });
        }

        /// <summary>
        /// Drops a vertical leader from each point to yLine and runs one line from the leftmost
        /// point to x1. x1 is at least one label width past the rightmost point and never short of
        /// xEnd. The key then sits at x1.
        /// </summary>
        public void GroupTag(System.Collections.Generic.IList<double[]> pts, double yLine, double xEnd, object no, string lab)
        {
            if (pts == null || pts.Count == 0)
                return;
            foreach (double[] q in pts)
                L(q[0], q[1], q[0], yLine, "KT");
            double x0 = pts.Min(q => q[0]),
            x1 = System.Math.Max(xEnd, pts.Max(q => q[0]) + LabW(lab));
            L(x0, yLine, x1, yLine, "KT");
            Key(x1, yLine, no, lab);
        }

        /// <summary>
        /// Places shelves left to right along y in x order, pushing each one right so it starts no
        /// earlier than the previous shelf's slot ends. Each slot is LabW + 6.5*S wide; e.g. LabW
        /// 6.6 at S = 1 gives 13.1.
        /// </summary>
        public void TagRow(System.Collections.Generic.List<Co> list, double y)
        {
            list = list.Where(c => c != null).OrderBy(c => c.Tx).ToList();
            double gap = 2.5 * S, prev = -1e18;
            foreach (Co c in list) {
                double w = LabW(c.Lab) + 2 * gap + 1.5 * S;
                double bx = System.Math.Max(c.Tx, prev);
                prev = bx + w;
                if (c.More.Count == 0)
                    Tag(c.Tx, c.Ty, bx, y, c.No, c.Lab);
                else {
                    var join = GroupLine(c, bx, y);
                    if (join != null)
                        L(join[0], join[1], bx, y, "KT");
                    Shelf(bx, y, c.No, c.Lab);
                }
            }
        }

        /// <summary>
        /// Ground line at y with short slanted hatch strokes every 2.4*S, starting one step in from
        /// x1 and stopping at or before x2; each stroke goes down 1.5*S and left 1.05*S. Spans
        /// under 1 unit draw nothing.
        /// </summary>
        public void Ground(double x1, double x2, double y)
        {
            if (x2 - x1 < 1)
                return;
            L(x1, y, x2, y, "DAT");
            double step = 2.4 * S, h = 1.5 * S;
            for (double x = x1 + step; x <= x2; x += step)
                L(x, y, x - h * 0.7, y - h, "DAT");
        }

        /// <summary>
        /// Break line on the default layer that overhangs each end by S, with a zigzag of height
        /// 1.4*S centred between x1 and x2.
        /// </summary>
        public void Brk(double x1, double x2, double y)
        {
            double mid = (x1 + x2) / 2, a = 1.4 * S;
            P(new System.Collections.Generic.List<double[]> {
                new[] {
                    x1 - S,
                    y
                },
                new[] {
                    mid - a,
                    y
                },
                new[] {
                    mid - a / 2,
                    y + a
                },
                new[] {
                    mid + a / 2,
                    y - a
                },
                new[] {
                    mid + a,
                    y
                },
                new[] {
                    x2 + S,
                    y
                }
            }, false);
        }

        /// <summary>
        /// Section mark: a 5*S line from (x,y) along (dx,dy) on layer CAT, and a bold centred label
        /// of height 5 placed at the line's midpoint and shifted 3.5*S along (vx,vy).
        /// </summary>
        public void SecMark(double x, double y, double dx, double dy, string lab, double vx = 1, double vy = 0)
        {
            L(x, y, x + dx * 5 * S, y + dy * 5 * S, "CAT");
            T(x + dx * 2.5 * S + vx * 3.5 * S, y + dy * 2.5 * S + vy * 3.5 * S, lab, 5, 'c','m',0,"TEXT",true);
        }

        /// <summary>
        /// Reach from the bubble centre to the tips of its ticks; the defaults give (4 + 2)*S =
        /// 6*S.
        /// </summary>
        public double BubR {
            get {
                return (BubD / 2 + BubTick) * S;
            }
        }

        /// <summary>
        /// "_" means no tag. Names of up to three characters get a bubble; longer names get plain
        /// centred text at 0.8 of the bubble text height.
        /// </summary>
        public void AxisTag(double x, double y, string name)
        {
            if (name == "_")
                return;
            if ((name ?? "").Length <= 3)
                AxisBubble(x, y, name);
            else
                T(x, y, name, BubTxt * 0.8, 'c', 'm', 0, "TEXT", false);
        }

        public void AxisBubble(double x, double y, string name)
        {
            double r = BubD / 2 * S, t = BubTick * S;
            C(x, y, r, "TRUCKH");
            // The inner ring is drawn only when its radius would still be positive, i.e. when
            // twice the gap is less than the diameter.
            if (BubGap > 0 && BubGap * 2 < BubD)
                C(x, y, r - BubGap * S, "TRUCKH");
            if (t > 0) {
                L(x + r, y, x + r + t, y, "TRUCKH");
                L(x - r, y, x - r - t, y, "TRUCKH");
                L(x, y + r, x, y + r + t, "TRUCKH");
                L(x, y - r, x, y - r - t, "TRUCKH");
            }
            T(x, y, name, BubTxt, 'c', 'm', 0, "TEXT", false);
        }

        /// <summary>
        /// Bold centred title with an underline sized at 2.75*S per character and 1.5*S below the
        /// baseline; an optional subtitle sits 6.5*S lower.
        /// </summary>
        public void Title(double x, double y, string a, string b = null)
        {
            T(x, y, a, 5, 'c', 'b', 0, "TEXT", true);
            double w = 2.75 * S * a.Length;
            L(x - w / 2, y - 1.5 * S, x + w / 2, y - 1.5 * S, "CAT");
            if (b != null)
                T(x, y - 6.5 * S, b, 3.5, 'c', 'b', 0, "TEXT", false);
        }

        /// <summary>
        /// Scales all stored geometry by k about the origin and then sets S to newS. When k is 1
        /// within 1e-9, only S changes. Rotation and hatch angle are left unchanged.
        /// </summary>
        public void Enlarge(double k, double newS)
        {
            if (System.Math.Abs(k - 1) < 1e-9) {
                S = newS;
                return;
            }
            foreach (var e in Es)
            {
                e.X1 *= k;
                e.Y1 *= k;
                e.X2 *= k;
                e.Y2 *= k;
                e.R *= k;
                e.H *= k;
                e.Sc *= k;
                if (e.Pts != null)
                    foreach (var p in e.Pts) { p[0] *= k; p[1] *= k; }
                // Dimension records keep Lf divided by every k applied, with 0 read as 1; e.g. two
                // enlargements by 2 from Lf = 0 give 0.25.
                if (e.T == 'H' || e.T == 'V')
                    e.Lf = (e.Lf == 0 ? 1 : e.Lf) / k;
            }
            S = newS;
        }

        /// <summary>
        /// Shifts every record by (dx, dy). Point lists move through Pts, two-point types move both
        /// ends, and single-anchor types move X1/Y1 only. 'I', 'J' and 'U' are left where they are.
        /// Shifts under 1e-9 in both axes are ignored.
        /// </summary>
        public void Translate(double dx, double dy)
        {
            if (System.Math.Abs(dx) < 1e-9 && System.Math.Abs(dy) < 1e-9)
                return;
            foreach (var e in Es)
            {
                if (e.Pts != null)
                    foreach (var p in e.Pts) { p[0] += dx; p[1] += dy; }
                switch (e.T)
                {
                    case 'L':
                    case 'H':
                    case 'V':
                        e.X1 += dx;
                        e.X2 += dx;
                        e.Y1 += dy;
                        e.Y2 += dy;
                        break;
                    case 'C':
                    case 'D':
                    case 'K':
                    case 'T':
                        e.X1 += dx;
                        e.Y1 += dy;
                        break;
                    case 'I':
                        break;
                    case 'J':
                        break;
                    case 'U':
                        break;
                }
            }
        }

        /// <summary>
        /// Estimates the extent of all records. Radii, key widths, dimension text space and rotated
        /// text boxes are included, and 'U', 'W' and any type not listed add nothing.
        /// </summary>
        public Bnd Bounds()
        {
            var b = new Bnd();
            foreach (var e in Es)
            {
                switch (e.T)
                {
                    case 'L':
                        b.Add(e.X1, e.Y1);
                        b.Add(e.X2, e.Y2);
                        break;
                    case 'P':
                    case 'X':
                        foreach (var p in e.Pts) b.Add(p[0], p[1]);
                        break;
                    case 'C':
                    case 'D':
                        b.Add(e.X1 - e.R, e.Y1 - e.R);
                        b.Add(e.X1 + e.R, e.Y1 + e.R);
                        break;
                    case 'K':
                        // A key's label width is measured with LabW at the current S. The label
                        // takes that width on one side of X1 and the number circle takes 2*R on
                        // the other, depending on Ha.
                        double kw = LabW(e.S);
                        if (e.Ha == 'r') { b.Add(e.X1 - kw, e.Y1 - e.R); b.Add(e.X1 + 2 * e.R, e.Y1 + e.R); }
                        else { b.Add(e.X1 - 2 * e.R, e.Y1 - e.R); b.Add(e.X1 + kw, e.Y1 + e.R); }
                        break;
                    case 'H':
                        b.Add(e.X1, e.Y1);
                        b.Add(e.X2, e.Y1);
                        // Room for the dimension text: 4*S on the side of Y2 away from Y1 when
                        // above, 2*S when below, plus 1.5*S beyond each end for the end marks.
                        // DimV does the same along x.
                        b.Add(e.X1, e.Y2 + (e.Y2 > e.Y1 ? 4 : -2) * S);
                        b.Add(e.X2 + 1.5 * S, e.Y2);
                        b.Add(e.X1 - 1.5 * S, e.Y2);
                        break;
                    case 'V':
                        b.Add(e.X1, e.Y1);
                        b.Add(e.X1, e.Y2);
                        b.Add(e.X2 + (e.X2 > e.X1 ? 2 : -4) * S, e.Y1);
                        b.Add(e.X2, e.Y2 + 1.5 * S);
                        b.Add(e.X2, e.Y1 - 1.5 * S);
                        break;
                    case 'T':
                        // Text is sized at 0.55*H per character. Alignment moves the box left or
                        // down, and baseline text gets 0.2*H below for descenders. The four
                        // corners are then rotated by Rot about the insertion point.
                        double tw = 0.55 * e.H * e.S.Length, th = e.H;
                        double ox = e.Ha == 'c' ? -tw / 2 : (e.Ha == 'r' ? -tw : 0);
                        double oy = e.Va == 'm' ? -th / 2 : (e.Va == 't' ? -th : -0.2 * th);
                        double rd = e.Rot * System.Math.PI / 180, cs = System.Math.Cos(rd), sn = System.Math.Sin(rd);
                        foreach (var q in new[] {
                            new[] {
                            ox,
                            oy
                            },
                            new[] {
                            ox + tw,
                            oy
                            },
                            new[] {
                            ox,
                            oy + th
                            },
                            new[] {
                            ox + tw,
                            oy + th
                            }
                        })
                        {
                            b.Add(e.X1 + q[0] * cs - q[1] * sn, e.Y1 + q[0] * sn + q[1] * cs);
                        }
                        break;
                    case 'U':
                        break;
                    case 'W':
                        break;
                }
            }
            // An empty drawing reports the unit box from (0,0) to (1,1), so callers never get an
            // undefined or zero-size extent.
            if (b.Empty)
            {
                b.Add(0, 0);
                b.Add(1, 1);
            }
            return b;
        }
    }
}
