// Part of the plain stand-in for AutoCAD: selection filters (type, layer, block name, colour, linetype, XData
// application, with the -4 <OR/<AND/<NOT groups), matched with AutoCAD's wildcards.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    public class SelectionFilter
    {
        readonly TypedValue[] values;
        public SelectionFilter(TypedValue[] value) { values = value ?? new TypedValue[0]; }

        internal bool Matches(Entity e)
        {
            int i = 0;
            return Group(e, ref i, "AND", null);
        }

        // Evaluates items up to the closing operator `end` (or the end of the list) joined by `op`.
        bool Group(Entity e, ref int i, string op, string end)
        {
            var results = new List<bool>();
            while (i < values.Length)
            {
                TypedValue v = values[i++];
                if (v.TypeCode == -4)
                {
                    string s = Convert.ToString(v.Value).Trim().ToUpperInvariant();
                    if (s.StartsWith("<")) results.Add(Group(e, ref i, s.Substring(1), s.Substring(1) + ">"));
                    else if (s == end) break;
                    else throw new ArgumentException("eInvalidInput: selection filter operator " + s);
                }
                else results.Add(Item(e, v));
            }
            switch (op)
            {
                case "OR": return results.Exists(r => r);
                case "XOR": return results.Count == 2 && results[0] != results[1];
                case "NOT": return results.Count == 1 && !results[0];
                default: return results.TrueForAll(r => r);
            }
        }

        static bool Item(Entity e, TypedValue v)
        {
            string s = Convert.ToString(v.Value, System.Globalization.CultureInfo.InvariantCulture);
            switch (v.TypeCode)
            {
                case 0: return WildCard.Match(s, e.GetRXClass().DxfName);
                case 8: return WildCard.Match(s, e.Layer);
                case 6: return WildCard.Match(s, e.Linetype);
                case 2: { var br = e as BlockReference; return br != null && WildCard.Match(s, br.Name); }
                case 62: return e.ColorIndex == Convert.ToInt32(v.Value);
                case 1001:
                    {
                        ResultBuffer xd = e.XData;
                        if (xd != null) foreach (TypedValue x in xd) if (x.TypeCode == 1001 && WildCard.Match(s, Convert.ToString(x.Value))) return true;
                        return false;
                    }
                // Any other group code (for example 10 for a point or 40 for a size) throws here,
                // whereas AutoCAD's selection filters accept far more codes.
                default: throw new NotSupportedException("acad stand-in: selection filter group code " + v.TypeCode);
            }
        }
    }

    // AutoCAD's wcmatch: * ? # @ . ~ [...] ` and comma-separated alternatives, case-insensitive.
    internal static class WildCard
    {
        static readonly Dictionary<string, Regex> cache = new Dictionary<string, Regex>();

        internal static bool Match(string pattern, string s)
        {
            Regex r;
            lock (cache) if (!cache.TryGetValue(pattern, out r)) cache[pattern] = r = Build(pattern);
            return r.IsMatch(s ?? "");
        }

        static Regex Build(string pattern)
        {
            var alts = new List<string>();
            var sb = new StringBuilder();
            bool neg = false, first = true;
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];
                if (first && c == '~') { neg = true; first = false; continue; }
                first = false;
                switch (c)
                {
                    case ',': alts.Add((neg ? "(?!" + sb + "$).*" : sb.ToString())); sb.Clear(); neg = false; first = true; break;
                    case '*': sb.Append(".*"); break;
                    case '?': sb.Append('.'); break;
                    case '#': sb.Append("[0-9]"); break;
                    case '@': sb.Append("[A-Za-z]"); break;
                    case '.': sb.Append("[^A-Za-z0-9]"); break;
                    case '`': if (i + 1 < pattern.Length) sb.Append(Regex.Escape(pattern[++i].ToString())); break;
                    case '[':
                        {
                            int j = pattern.IndexOf(']', i + 2 <= pattern.Length ? i + 2 : i + 1);
                            if (j < 0) { sb.Append(Regex.Escape("[")); break; }
                            string set = pattern.Substring(i + 1, j - i - 1);
                            bool n = set.StartsWith("~");
                            if (n) set = set.Substring(1);
                            sb.Append("[" + (n ? "^" : "") + set.Replace("\\", "\\\\").Replace("^", "\\^") + "]");
                            i = j; break;
                        }
                    default: sb.Append(Regex.Escape(c.ToString())); break;
                }
            }
            alts.Add(neg ? "(?!" + sb + "$).*" : sb.ToString());
            return new Regex("^(?:" + string.Join("|", alts) + ")$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
