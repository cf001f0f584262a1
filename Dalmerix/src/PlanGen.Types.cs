/*
 * Declares the private data types that PlanGen's steps pass between one another. Apart from Band's
 * three builder methods, Variant's copy method, VGrid's y0 alias and TyB's constructor, they are
 * bare fields with no logic. Some list fields start as empty lists, so callers can Add to them at
 * once. Others start null and must be assigned before use: Dropped, EdF, EdR, both ZSplit lists,
 * Floors and Hs.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;

namespace TorvoLia
{
    public static partial class PlanGen
    {
        private partial class Band
        {
            /// <summary>
            /// Adds a new Cs to Cells and returns this Band, so calls chain. For example,
            /// b.C(...).CU(...) appends two cells, in call order.
            /// </summary>
            public Band C(string k, double w, double min) { Cells.Add(new Cs(k, w, min)); return this; }
            /// <summary>
            /// Works like C, but sets U to true on the new cell before it is added.
            /// </summary>
            public Band CU(string k, double w, double min) { var c = new Cs(k, w, min); c.U = true; Cells.Add(c); return this; }
            /// <summary>
            /// Works like C, but sets E to true on the new cell.
            /// </summary>
            public Band CE(string k, double w, double min) { var c = new Cs(k, w, min); c.E = true; Cells.Add(c); return this; }
        }

        private class FloorSpec
        {
            public int Level; public string Title; public double Height;
            public bool Bottom, Top;
            public double Bias;
            public PgLevel Prog;
            public string Tpl;
            /// <summary>
            /// Front, Core and Rear start as empty lists, while Dropped, EdF and EdR start null.
            /// </summary>
            public List<Band> Front = new List<Band>();
            public List<Band> Core = new List<Band>();
            public List<Band> Rear = new List<Band>();
            public int Drop;
            public double DropCost;
            public List<string> Dropped;
            public bool ThoOther;
            public List<PgMod> EdF, EdR;
        }

        private class Variant
        {
            public bool Mirror;
            public int Entry;
            public string WcAt;
            public bool Well;
            public string LiftAt;
            public string Key;
            public double Sw, Ls;
            /// <summary>
            /// Sk defaults to "U"; every other reference field of Variant defaults to null.
            /// </summary>
            public string Sk = "U";
            public string Tpl;
            public bool LiftX, FillLand;
            /// <summary>
            /// Returns a shallow copy. Every field is a value type or a string, so a change to one
            /// copy's fields does not reach the other.
            /// </summary>
            public object MemberwiseCloneV() { return MemberwiseClone(); }
        }

        private class ProgCut
        {
            /// <summary>
            /// What starts as an empty list; L starts null.
            /// </summary>
            public PgLevel L; public double Cost; public List<string> What = new List<string>();
        }

        private class ZSplit
        {
            public List<string> Front;
            public List<string> Rear;
        }

        private class ColB
        {
            public string Role;
            public double W;
            public List<Band> Bands = new List<Band>();
        }

        private class PlanSrc
        {
            public Variant V;
            public double Yc;
            public PgOpt O;
        }

        private class TyB
        {
            public string K, N;
            public double X0, Y0, X1, Y1;
            public bool E;
            /// <summary>
            /// The parameter order differs from the field order: n and e come after the four
            /// coordinates.
            /// </summary>
            public TyB(string k, double x0, double y0, double x1, double y1, string n, bool e) { K = k; X0 = x0; Y0 = y0; X1 = x1; Y1 = y1; N = n; E = e; }
        }

        private class TyG
        {
            public PgOpt O; public double W, D, To, Ti, Hw, N, Lw, Cx, Wx, Bd, Sd;
            public double YF, YR, H;
            public int Turn;
            public int K180;
            public double SW, SB;
            public double SLand;
            public bool Und;
            public bool Lift;
            public double LW, Bd1;
            public double Sx;
            public double[] Hs;
            public string Why;
        }

        private class TyCand
        {
            public double Cs, Gt, Cost;
            public bool Und;
            /// <summary>
            /// Floors starts null and holds one list of TyB per entry.
            /// </summary>
            public List<List<TyB>> Floors;
        }

        private class TyU
        {
            public string Spec;
            public double[] Wc, Kho;
            public bool AtX0, Front;
        }

        private class VGrid
        {
            public double xL, xR, xa, yF, yM, y1, y2, yR;
            /// <summary>
            /// y0 is read-only and always returns the current yF, so a later change to yF also
            /// changes y0.
            /// </summary>
            public double y0 { get { return yF; } }   // mép trước phần xây = mép trước khối nhô
            public double P, F, Ls, Sw, DfNet;
            public bool StairLeft, Stair, Lift;
            public string Key;
        }

        private class VArr
        {
            public string A;
            public string Mid;
            public List<string> B = new List<string>();
            public List<string> R = new List<string>();
            /// <summary>
            /// Hall defaults to "HALL", while A and Mid start null.
            /// </summary>
            public string Hall = "HALL";
        }
    }
}
