/*
 * Plain data classes for a model: a KcModel lists KcElem entries, each carrying KcSolid bodies (a
 * footprint polygon extruded upward by Depth) and KcBars groups, with KcSolid.Box building the
 * rectangular case.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace TorvoLia
{
    // ================================================================== data models
    public class KcSolid                 // a 3-D block: polygon at Z0, extruded +Depth
    {
        /// <summary>
        /// Each point is an [x, y] pair, and Poly stays null until assigned.
        /// </summary>
        public List<double[]> Poly;
        public double Z0, Depth;
        public List<List<double[]>> Faces;     // explicit faces as 3D rings; else null
        public List<List<double[]>> Holes = new List<List<double[]>>();
        /// <summary>
        /// The Z range is normalized, so z0=3, z1=1 gives Z0=1 and Depth=2, and the corners run
        /// x0,y0 to x1,y0 to x1,y1 to x0,y1.
        /// </summary>
        public static KcSolid Box(double x0,double y0,double x1,double y1,double z0,double z1){
            return new KcSolid{ Poly=new List<double[]>{new[]{x0,y0},new[]{x1,y0},new[]{x1,y1},new[]{x0,y1}}, Z0=Math.Min(z0,z1), Depth=Math.Abs(z1-z0) };
        }
    }
    public class KcBars
    {
        public Bar Bar;     public double Geo;
        public string Role="MAIN", Where="";
        public List<double[][]> Lines=new List<double[][]>();
    }
    public class KcInst
    {
        public Mong It; public Dictionary<string,double> P;
        public double X,Y,Rot; public string Key;
        public double L,W; public string Spans; public bool MirX;
    }
    public class KcElem
    {
        public string Predef, Name, Tag, Type, Key, Ifc="IfcBuildingElementProxy", Desc="";
        public int St;
        public double X,Y,Z,Rot;
        public double KgSched, KgBuilt;
        public List<KcSolid> Body = new List<KcSolid>();
        public List<KcBars> Bars = new List<KcBars>();
        public string Concrete="", Steel1="", Steel2="";
        public List<string> Notes = new List<string>();
    }
    public class KcModel
    {
        /// <summary>
        /// These lists and Notes/Unplaced start null, so whoever builds a KcModel must assign them
        /// before use.
        /// </summary>
        public List<KcSt> Sts;
        public List<KcElem> Els;
        public List<string> Notes, Unplaced;
        public int Outside;
    }
}
