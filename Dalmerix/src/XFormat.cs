/*
 * Holds an in-memory worksheet model: cells, rows as lists, merges, column widths, row heights,
 * frozen rows and pictures. XSheet numbers its rows from Base + 1, so Add, Next, First, Last and
 * Set all convert between list positions and sheet row numbers.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;

namespace TorvoLia
{
    // One cell.
    public class XC { public object V; public string F; public int S; }

    public class XSheet
    {
        public string Name;
        public List<List<XC>> Rows = new List<List<XC>>();
        public List<string> Merges = new List<string>();
        public double[] Cols;                       // column widths A..n
        public Dictionary<int, double> RowHt = new Dictionary<int, double>();
        public List<XPic> Pics = new List<XPic>();
        public int Freeze;                          // frozen rows at top
        public int Base;                            // row numbers start after this
        /// <summary>
        /// With Base 5, the first Add returns 6 and Set(6, ...) replaces Rows[0]. Set only replaces
        /// an existing row, so a number below First or above Last throws.
        /// </summary>
        public int Add(params XC[] c) { Rows.Add(c.ToList()); return Rows.Count + Base; }
        public int Next { get { return Rows.Count + Base + 1; } }
        public int First { get { return Base + 1; } }
        public int Last { get { return Base + Rows.Count; } }
        public void Set(int row, params XC[] c) { Rows[row - 1 - Base] = c.ToList(); }
    }

    public class XPic
    {
        public int Row, Col;                        // 1-based cell of top-left
        public int W, H;                            // display size px
        public int CellW, CellH;                    // cell size px
        public string Key;
        public byte[] Png;
        public int Media;
    }
}
