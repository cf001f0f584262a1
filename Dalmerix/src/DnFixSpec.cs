using System.Collections.Generic;
using System.Linq;

namespace TorvoLia
{
    /// <summary>
    /// Fixture table of the plumbing design. Fu is the supply fixture unit ("đương lượng" N of
    /// TCVN 4513:1988, 1 N = 0,2 l/s) that DnPlumb.Q turns into the design flow q = 0,2·a·√N + K·N;
    /// Dfu the drainage fixture unit (IPC table 709.1) summed on a waste stack (> 16 → Ø110); Dd
    /// the uPVC branch drain, mm (TCVN 4474:1987: basin Ø40–50 → 42, sink / shower / bath /
    /// washer / floor drain Ø50 → 60, WC Ø100 → 110). Drain is the stack system the branch joins:
    /// 'X' soil (to the septic tank), 'R' waste (to the pit), ' ' none.
    /// </summary>
    public class DnFixSpec
    {
        public string Type, Name;
        public double Fu, Dfu, Dd;
        public bool Cold, Hot;
        public char Drain;

        public DnFixSpec(string type, string name, double fu, double dfu, double dd, bool cold, bool hot, char drain)
        {
            Type = type; Name = name; Fu = fu; Dfu = dfu; Dd = dd; Cold = cold; Hot = hot; Drain = drain;
        }

        /// <summary>Spec of an item type, or null when the item uses no water.</summary>
        public static DnFixSpec Of(string type) { return All.FirstOrDefault(s => s.Type == type); }

        public static readonly List<DnFixSpec> All = new List<DnFixSpec>
        {
            //              type           tên               N     ĐL thoát  Ø    lạnh   nóng   thoát
            new DnFixSpec("LAVABO",      "Lavabo",          0.33, 1,  42,  true,  true,  'R'),
            new DnFixSpec("BON_CAU",     "Xí bệt",          0.5,  3,  110, true,  false, 'X'),
            new DnFixSpec("SEN",         "Vòi sen",         0.67, 2,  60,  true,  true,  'R'),
            new DnFixSpec("BON_TAM",     "Bồn tắm",         1,    2,  60,  true,  true,  'R'),
            new DnFixSpec("CHAU_RUA",    "Chậu rửa bếp",    1,    2,  60,  true,  true,  'R'),
            new DnFixSpec("MAY_GIAT",    "Máy giặt",        1,    2,  60,  true,  false, 'R'),
            new DnFixSpec("MAY_RUA_BAT", "Máy rửa bát",     0.5,  2,  42,  true,  false, 'R'),
            new DnFixSpec("PHEU",        "Phễu thu sàn",    0,    2,  60,  false, false, 'R'),
        };
    }
}
