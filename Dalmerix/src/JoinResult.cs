/*
 * Holds a count plus concrete, lining and formwork totals as plain fields.
 */
namespace TorvoLia
{
    public class JoinResult
    {
        public int Count;
        public double Concrete;
        public double Lining;
        public double Form;
    }
}
