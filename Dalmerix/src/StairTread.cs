/*
 * Data holder for one tread: index, type code and two point lists.
 */
using System.Collections.Generic;

namespace TorvoLia
{
    public class StairTread
    {
        public int Idx;
        public int Type;
        public List<double[]> Poly;
        public List<double[]> Inner;
    }
}
