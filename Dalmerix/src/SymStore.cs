/*
 * Data holders for plan symbols: PlanSymPath is a styled 2D outline, PlanSymSolid a colored set of
 * rings with a Z range, and PlanSymSample a sized, positioned symbol whose geometry lives in
 * parallel internal lists and is turned into point lists on demand.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace TorvoLia {
    public class PlanSymPath {
        public string Style;
        public bool Closed;
        public double[] XY;      // (x,y) theo thứ tự đỉnh
        /// <summary>
        /// Fill styles are m, k, g or any "#" prefix; a two-char style ending in '-' is dashed.
        /// </summary>
        public bool IsFill { get { return Style == "m" || Style == "k" || Style == "g" || Style.StartsWith("#"); } }
        public bool Dashed { get { return Style.Length == 2 && Style[1] == '-'; } }
    }

    public class PlanSymSolid {
        public double Z0, Z1;
        public string Color;
        public List<double[]> Rings;
    }

    public class PlanSymSample {
        public double W, D;
        public double OX, OY;
        public bool Fixed;
        public string Props;
        public string PropsKey;
        public string Fam;
        /// <summary>
        /// Nulls count as empty, so equal family and props give the same 8-hex id.
        /// </summary>
        public string ModelId {       // FNV-1a hash("Fam|Props") → id 8 hex
            get { uint h = 2166136261; foreach (byte b in Encoding.UTF8.GetBytes((Fam ?? "") + "|" + (Props ?? ""))) { h ^= b; h *= 16777619; } return h.ToString("x8"); }
        }
        private List<double[]> flat;
        /// <summary>
        /// Built on first access and cached: later edits to Raw, Circle or Closed are not
        /// reflected, and all three are indexed together so they need equal counts.
        /// </summary>
        internal List<double[]> Flat { get { if (flat != null) return flat; var l = new List<double[]>(); for (int k = 0; k < Raw.Count; k++) l.Add(Circle[k] ? PlanSym.CirclePts(Raw[k][0], Raw[k][1], Raw[k][2]) : PlanSym.BulgePts(Raw[k], Closed[k])); flat = l; return l; } }
        internal readonly List<PlanSymSolid> Solid = new List<PlanSymSolid>();
        internal readonly List<string> Styles = new List<string>();
        internal readonly List<bool> Closed = new List<bool>();
        internal readonly List<double[]> Raw = new List<double[]>();   // polyline có bulge; circle: tâm + bán kính
        internal readonly List<bool> Circle = new List<bool>();
    }
}
