/*
 * Builds estimate rows: each accepted row adds area times coefficient to a running Total and
 * appends a keyed dictionary to Items.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace TorvoLia
{
    internal static partial class AiDalmerix
    {
        private sealed partial class EstimateRows
        {
            public void AddRow(string name, double area, double coef, string note)
            {
                // Areas of 0.01 or less are dropped, changing neither Total nor Items.
                if (area <= 0.01)
                    return;
                double v = area * coef;
                // Total sums the raw product, not the R2 value stored below; area 10 and coef 1.5
                // add 15.
                Total += v;
                var d = new Dictionary<string, object>
                {
                    ["hang_muc"] = name,
                    ["dien_tich_m2"] = AiDalmerix.R2(area),
                    ["he_so"] = coef,
                    ["quy_doi_m2"] = AiDalmerix.R2(v)
                };
                if (!string.IsNullOrEmpty(note))
                    d["ghi_chu"] = note;
                Items.Add(d);
            }
        }
    }
}
