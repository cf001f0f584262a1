/*
 * Models estimate lines whose quantity Q is the sum of their detail quantities multiplied by
 * factor K.
 */
using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    public class DtDet { public string Name; public double? N, D, R, C; public double Q; }
    public class DtLine { public string Part, Code, Name, Unit; public List<DtDet> Det = new List<DtDet>(); public double K = 1; public double Q { get { return Det.Sum(d => d.Q) * K; } } }
}
