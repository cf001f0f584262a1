/*
 * Two plain data records; strings default to empty rather than null, and Ux defaults to 1.0 while
 * other numbers default to zero.
 */
using System.Collections.Generic;

namespace TorvoLia
{
    internal class MbtdLinkRec { public long Rev; public double Ox, Oy, Uy; public string Key = "", Path = "", Id = "", Lot = "", Drawn = ""; public double Ux = 1.0;
        public Dictionary<string, string> Ents = new Dictionary<string, string>(); public List<string> Views = new List<string>(); }
    internal class MbtdHead { public long Rev; public string Id = "", By = "", Saved = ""; }
}
