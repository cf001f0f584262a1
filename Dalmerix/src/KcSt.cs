/*
 * Holds a name, elevation, height and X/Y offsets as plain public fields.
 */
using System.Security.Cryptography;

namespace TorvoLia
{
    public class KcSt
    {
        public string Name;
        public double Elev;
        public double Height;
        public double Ox, Oy;
    }
}
