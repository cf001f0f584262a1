using System.Linq;
using System.Text.RegularExpressions;

namespace TorvoLia
{
    /// <summary>
    /// Vietnamese names of the architectural drawing → plain text and the MEP module's codes:
    /// room kinds, item types, floor codes.
    /// </summary>
    public static class DnText
    {
        /// <summary>Upper case without diacritics, '_' read as a space: "Cửa_sổ" → "CUA SO".</summary>
        public static string Plain(string s)
        {
            return AiLabels.Fold(s ?? "").ToUpperInvariant().Replace('_', ' ');
        }

        // Plain text with every run of non-letters turned into one space and a space at both
        // ends, so " WORD " finds whole words.
        static string Words(string s) { return " " + Regex.Replace(Plain(s), "[^A-Z0-9]+", " ").Trim() + " "; }
        static bool W(string w, params string[] any) { return any.Any(x => w.Contains(" " + x + " ")); }
        static bool In(string w, params string[] any) { return any.Any(x => w.Contains(x)); }

        /// <summary>
        /// Room kind from the room label: PN bedroom, PLV study, KHACH living, SHC family room,
        /// BEP kitchen, AN dining, WC, GIAT laundry, THO altar, HALL hall/lobby, THANG stair, TM
        /// lift shaft or void, GT light well, BAL balcony, STHUONG roof terrace, SAN yard, XE garage,
        /// KHO store; "" for anything else.
        /// </summary>
        public static string RoomKind(string name)
        {
            string w = Words(name);
            // Numbered labels such as "WC2", "PN1" and "VS 3" count as the bare word.
            string n = Regex.Replace(w, @"(?<=[A-Z])\d+(?= )", "");
            if (W(n, "WC", "VS", "TOILET") || In(w, " VE SINH ", " PHONG TAM ") || W(w, "TAM")) return "WC";
            if (W(w, "GIAT")) return "GIAT";
            if (W(w, "THO")) return "THO";
            if (In(w, " THANG MAY ", " THONG TANG ") || W(w, "LIFT")) return "TM";
            if (In(w, " GIENG TROI ") || W(w, "GIENG")) return "GT";
            if (W(w, "SANH", "HALL", "LOBBY") || In(w, " HANH LANG ", " LOI DI ")) return "HALL";
            if (W(w, "THANG")) return "THANG";
            if (W(n, "PN", "NGU", "MASTER")) return "PN";
            if (In(w, " LAM VIEC ", " DOC SACH ", " THU VIEN ") || W(w, "HOC", "PLV")) return "PLV";
            if (In(w, " SAN THUONG ", " SAN PHOI ")) return "STHUONG";
            if (In(w, " BAN CONG ") || W(w, "LOGIA", "LOGGIA") || In(w, " LO GIA ")) return "BAL";
            if (W(w, "GARA", "GARAGE", "XE")) return "XE";
            if (W(w, "SAN", "HIEN", "VUON")) return "SAN";
            if (W(w, "KHACH")) return "KHACH";
            if (In(w, " SINH HOAT ") || W(w, "SHC")) return "SHC";
            if (W(w, "BEP", "NAU")) return "BEP";
            if (W(w, "AN")) return "AN";
            if (W(w, "KHO")) return "KHO";
            return "";
        }

        /// <summary>
        /// Item type of a block: from the furniture kind stored by the furnishing module when it
        /// names a known type, else from the block name; "" for blocks the MEP layout ignores.
        /// </summary>
        public static string ItemType(string block, string kind)
        {
            string t = string.IsNullOrWhiteSpace(kind) ? null : TypeOf(kind);
            return t ?? TypeOf(block) ?? "";
        }

        // null = not recognised, "" = recognised but of no use to the MEP layout.
        static string TypeOf(string s)
        {
            string w = Words(s), c = w.Replace(" ", "");
            if (In(c, "BINHNONGLANH", "BINHNL", "MAYNUOCNONG") || W(w, "BNL")) return "BNL";
            if (In(c, "HUTMUI")) return "HUT_MUI";
            if (In(c, "RUABAT")) return "MAY_RUA_BAT";
            if (In(c, "MAYLOC")) return "MAY_LOC";
            if (In(c, "MAYGIAT")) return "MAY_GIAT";
            if (In(c, "LAVABO", "RUAMAT")) return "LAVABO";
            if (In(c, "BONCAU", "XIBET", "XIXOM", "TOILET")) return "BON_CAU";
            if (In(c, "BONTAM", "BATHTUB")) return "BON_TAM";
            if (In(c, "KHUTAM", "VACHTAM", "VACHLUA", "CABIN", "VOISEN", "SHOWER") || W(w, "SEN")) return "SEN";
            if (In(c, "TUBEPTREN", "TUTREN")) return "";
            if (In(c, "TUBEPCAO", "TUCAO", "TULO")) return "TUBEP_CAO";
            if (In(c, "TUBEP", "KEBEP", "CHUL")) return "TUBEP";
            if (In(c, "LONUONG", "LOVISONG") || W(w, "LO")) return "LO";
            if (In(c, "CHAURUA", "SINK")) return "CHAU_RUA";
            if (In(c, "TULANH")) return "TU_LANH";
            if (In(c, "BANAN")) return "BANAN";
            if (W(w, "BEP") || In(c, "BEPNAU", "BEPTU", "BEPGA")) return "BEP";
            if (In(c, "GIUONG")) return "GIUONG";
            if (In(c, "BANHOC", "BANLAMVIEC")) return "BANHOC";
            if (In(c, "SOFA")) return "SOFA";
            if (In(c, "TIVI", "KETV", "VACHTV") || W(w, "TV")) return "TV";
            if (In(c, "BANTHO")) return "BAN_THO";
            if (In(c, "DIEUHOA", "MAYLANH") || W(w, "DH")) return "DIEUHOA";
            return null;
        }

        /// <summary>
        /// Short code of a floor name for panel and feeder names: a code the name already carries
        /// ("Tầng A2" → "A2", "B1"), else "Tầng 2" → "T2", "Hầm 1" → "B1", "Lửng" → "LG", "Trệt" →
        /// "TR", "Tum" → "TUM", "Mái" → "M", "Sân thượng" → "ST", "Lầu 3" → "L3".
        /// </summary>
        public static string FloorCode(string name)
        {
            string w = Words(name);
            Match code = Regex.Match(w, @" ([A-Z]\d{1,2}) ");
            if (code.Success) return code.Groups[1].Value;
            Match num = Regex.Match(w, @" (\d{1,3}) ");
            string d = num.Success ? num.Groups[1].Value : "";
            if (W(w, "HAM")) return "B" + (d == "" ? "1" : d);
            if (W(w, "LUNG")) return "LG" + d;
            if (W(w, "TRET")) return "TR";
            if (W(w, "TUM")) return "TUM";
            if (In(w, " SAN THUONG ")) return "ST";
            if (W(w, "MAI")) return "M";
            if (W(w, "LAU") && d != "") return "L" + d;
            if (d != "") return "T" + d;
            // Any other name: the initials of its words.
            string ini = string.Concat(w.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries).Select(x => x[0]));
            return ini.Length > 3 ? ini.Substring(0, 3) : ini;
        }
    }
}
