using System;
using System.Collections.Generic;

namespace TorvoLia
{
    /// <summary>
    /// Result of StairGen.Build / CutAt: the plan (Es, Dims) and the section (Sec, SecHatch,
    /// SecDims, SecLv, boxed by SecBox) in stair-local mm, with notes. Layers are the generator's
    /// codes (VIS, HID, WALK, TXT, RAIL, …).
    /// </summary>
    public class StairOut
    {
        public List<E> Es = new List<E>();                    // plan
        public List<StairDim> Dims = new List<StairDim>();    // plan dimensions
        public List<E> Sec = new List<E>();                   // section
        public List<Tuple<int, List<List<double[]>>>> SecHatch = new List<Tuple<int, List<List<double[]>>>>();   // material (1 brick, 3 concrete), outlines
        public List<StairDim> SecDims = new List<StairDim>();
        public List<Tuple<double, double, string, bool>> SecLv = new List<Tuple<double, double, string, bool>>();   // x, level, text, text below
        public double[] SecBox;                               // x0, y0, x1, y1 of the section; null when none
        public List<double[]> Spans = new List<double[]>();   // free cut: stair spans along the cut {u0, u1}
        public List<double[]> Lifts = new List<double[]>();   // free cut: lift cores {u0, u1, wall}
        public List<List<double[]>> Masks = new List<List<double[]>>();   // free cut: outlines that hide what lies behind
        public List<string> Warn = new List<string>(), Info = new List<string>();
        public int N, S;                                      // risers, treads
        public double Hr, Beff;                               // riser height, effective going
        public bool PlanOn, SecOn;
    }

    /// <summary>
    /// A linear dimension from A to B with its line through L; T is the text position when moved
    /// off the line (null = centred), Txt the text (empty = measured), Alt other text spots to
    /// try, Hor a horizontal dimension, W the text width.
    /// </summary>
    public class StairDim
    {
        public double[] A, B, L, T;
        public bool Hor;
        public List<double[]> Alt;
        public string Txt = "";
        public double W;
    }
}
