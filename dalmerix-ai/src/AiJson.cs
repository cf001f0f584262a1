/*
 * Converts between JSON text and plain .NET values. Parse walks the string with one shared cursor
 * through Val and Text, building Dictionary<string, object> for objects, List<object> for arrays,
 * double for every number, plus bool, null and string, and throws FormatException on malformed
 * input. Write goes the other way through W and Q, picking the output form from the runtime type
 * and emitting one unindented line. Get, Obj, Arr, Str, Num and Bool read parsed trees tolerantly:
 * they return a default instead of throwing when the dictionary is null, the key is absent or the
 * type differs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TorvoLia
{
    // JSON gọn cho Trợ lý AI — dùng chung cho dalmerix-ai.exe và Dalmerix.dll (một tệp, hai dự án).
    // Đọc: object → Dictionary<string,object>, mảng → List<object>, số → double, true/false, null, chuỗi.
    // Ghi: một dòng, không thụt lề (JSON-lines của cầu nối, MCP, SSE). Cách đọc / ghi theo PlanStore (MbtdStore.cs).
    internal static class AiJson
    {
        /// <summary>
        /// Every number conversion uses the invariant culture, so the decimal separator is '.' on
        /// any machine locale; for example 1.5 is written as 1.5, not 1,5.
        /// </summary>
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        // ── truy cập an toàn: d null, thiếu khóa, sai kiểu → giá trị mặc định ──
        internal static object Get(Dictionary<string, object> d, string k)
        {
            // A missing key and a key stored as JSON null both return null, so callers cannot tell
            // the two apart.
            object v; return d != null && k != null && d.TryGetValue(k, out v) ? v : null;
        }
        internal static Dictionary<string, object> Obj(object o)
        {
            var d = o as Dictionary<string, object>;
            // Fast path: a parsed object is already this type. Null and anything that is not an
            // IDictionary (a string, list or number) give null.
            if (d != null || !(o is IDictionary)) return d;
            d = new Dictionary<string, object>();
            // Any other IDictionary, such as a Hashtable, is copied with its keys turned into
            // invariant strings; keys with the same text collapse into the last one.
            foreach (DictionaryEntry kv in (IDictionary)o) d[Convert.ToString(kv.Key, CI)] = kv.Value;
            return d;
        }
        internal static List<object> Arr(object o)
        {
            var l = o as List<object>;
            // Strings and dictionaries are IEnumerable too, so they are excluded here; otherwise a
            // string would become a list of chars.
            if (l != null || o == null || o is string || o is IDictionary || !(o is IEnumerable)) return l;
            l = new List<object>();
            foreach (var x in (IEnumerable)o) l.Add(x);
            return l;
        }
        // Số / đúng-sai được đổi sang chữ (invariant); object / mảng → mặc định.
        internal static string Str(Dictionary<string, object> d, string k, string def = null)
        {
            var v = Get(d, k);
            if (v == null) return def;
            if (v is string) return (string)v;
            if (v is bool) return (bool)v ? "true" : "false";
            // Numbers go through Write so doubles use round-trip formatting; for example 120.0
            // becomes "120".
            if (IsNum(v)) return Write(v);
            return def;
        }
        // Số dạng chữ ("120") cũng nhận.
        internal static double Num(Dictionary<string, object> d, string k, double def)
        {
            var v = Get(d, k);
            if (IsNum(v)) return Convert.ToDouble(v, CI);
            double x;
            // A string is parsed with Float style in the invariant culture, so "1e3" gives 1000,
            // while "1,5" fails and falls back to def.
            if (v is string && double.TryParse((string)v, NumberStyles.Float, CI, out x)) return x;
            return def;
        }
        internal static bool Bool(Dictionary<string, object> d, string k, bool def)
        {
            var v = Get(d, k);
            // Only a real bool counts; the string "true" or the number 1 return def.
            return v is bool ? (bool)v : def;
        }

        /// <summary>
        /// char is not in this list, so W writes a char as a one-character string.
        /// </summary>
        static bool IsNum(object v) { return v is double || v is int || v is long || v is float || v is decimal || v is short || v is byte || v is uint || v is ulong || v is ushort || v is sbyte; }

        // ── ghi ──
        internal static string Write(object v) { var sb = new StringBuilder(); W(sb, v); return sb.ToString(); }

        /// <summary>
        /// The order of the type tests matters: string and IDictionary must be checked before
        /// IEnumerable. A string enumerates chars and a dictionary enumerates entries, so without
        /// this order a string would be written as an array.
        /// </summary>
        static void W(StringBuilder sb, object v)
        {
            if (v == null) { sb.Append("null"); return; }
            if (v is string) { Q(sb, (string)v); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            // "R" giữ đủ chữ số và không thêm ".0" cho số nguyên (id 7.0 → 7); NaN / vô cực không có trong JSON → null.
            if (v is double || v is float)
            {
                double x = Convert.ToDouble(v, CI);
                sb.Append(double.IsNaN(x) || double.IsInfinity(x) ? "null" : x.ToString("R", CI)); return;
            }
            // Remaining integral types and decimal use their invariant ToString; for example 42L
            // gives 42 and 3.50m gives 3.50.
            if (IsNum(v)) { sb.Append(Convert.ToString(v, CI)); return; }
            // An enum is written by its name, not its number.
            if (v is char || v is Enum) { Q(sb, v.ToString()); return; }
            if (v is IDictionary)
            {
                // first decides whether a comma is needed, so no trailing comma appears and an
                // empty dictionary writes {}.
                sb.Append('{'); bool first = true;
                foreach (DictionaryEntry kv in (IDictionary)v)
                {
                    if (!first) sb.Append(','); first = false;
                    Q(sb, Convert.ToString(kv.Key, CI)); sb.Append(':'); W(sb, kv.Value);
                }
                sb.Append('}'); return;
            }
            if (v is IEnumerable)
            {
                sb.Append('['); bool first = true;
                foreach (var o in (IEnumerable)v) { if (!first) sb.Append(','); first = false; W(sb, o); }
                sb.Append(']'); return;
            }
            // Any other object falls back to its invariant string form, quoted.
            Q(sb, Convert.ToString(v, CI));
        }

        /// <summary>Chuỗi JSON có ngoặc kép, thoát ký tự điều khiển.</summary>
        internal static void Q(StringBuilder sb, string s)
        {
            sb.Append('"');
            // A null string is written as "" rather than as null.
            foreach (char c in s ?? "")
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                // U+2028 / U+2029 are escaped too, so a line of JSON stays one line for JS readers.
                else if (c < 32 || c == '\u2028' || c == '\u2029') sb.Append("\\u").Append(((int)c).ToString("x4", CI));
                else sb.Append(c);
            }
            sb.Append('"');
        }

        // ── đọc ──
        internal static object Parse(string s)
        {
            if (s == null) throw new FormatException("JSON rỗng");
            // After one value, trailing whitespace is skipped and anything left over throws; for
            // example "{} x" throws at position 3.
            int i = 0; object v = Val(s, ref i); Ws(s, ref i);
            if (i < s.Length) throw new FormatException("thừa ký tự ở vị trí " + i);
            return v;
        }

        // A leading BOM counts as whitespace.
        static void Ws(string s, ref int i) { while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == '\uFEFF')) i++; }

        /// <summary>
        /// Recursive descent with i as the shared cursor. Leading whitespace is consumed first, and
        /// on return i points just past the value read.
        /// </summary>
        static object Val(string s, ref int i)
        {
            Ws(s, ref i);
            if (i >= s.Length) throw new FormatException("hết chuỗi giữa chừng");
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                i++; Ws(s, ref i);
                // An empty object returns here, before the loop that requires a key.
                if (i < s.Length && s[i] == '}') { i++; return d; }
                while (true)
                {
                    Ws(s, ref i);
                    // Keys must be double-quoted, so a bare or single-quoted key throws.
                    if (i >= s.Length || s[i] != '"') throw new FormatException("thiếu tên khóa ở vị trí " + i);
                    string k = Text(s, ref i);
                    Ws(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw new FormatException("thiếu ':' ở vị trí " + i);
                    // A repeated key keeps its last value.
                    i++; d[k] = Val(s, ref i); Ws(s, ref i);
                    // A comma loops for another member, so a trailing comma before } fails at the
                    // key check.
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    break;
                }
                if (i < s.Length && s[i] == '}') { i++; return d; }
                throw new FormatException("thiếu '}' ở vị trí " + i);
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++; Ws(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return l; }
                while (true)
                {
                    // Val runs right after each comma, so [1,] reaches ']' inside Val and throws.
                    l.Add(Val(s, ref i)); Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    break;
                }
                if (i < s.Length && s[i] == ']') { i++; return l; }
                throw new FormatException("thiếu ']' ở vị trí " + i);
            }
            if (c == '"') return Text(s, ref i);
            // Literals are matched case-sensitively by prefix, so True or NULL fall through to the
            // number scan and throw.
            if (string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
            if (string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
            if (string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
            // The longest run of sign, digit, dot and exponent characters is handed to
            // double.TryParse; for example -1.5e3 gives -1500.0.
            int j = i;
            while (j < s.Length && "+-0123456789.eE".IndexOf(s[j]) >= 0) j++;
            double x;
            // An empty run, or a run TryParse rejects such as 1-2, is reported as a stray
            // character at the start of the run.
            if (j == i || !double.TryParse(s.Substring(i, j - i), NumberStyles.Float, CI, out x))
                throw new FormatException("ký tự lạ '" + c + "' ở vị trí " + i);
            i = j; return x;
        }

        /// <summary>
        /// Starts at the opening quote s[i] and leaves i just after the closing quote.
        /// </summary>
        static string Text(string s, ref int i)
        {
            var b = new StringBuilder();
            i++;
            while (true)
            {
                if (i >= s.Length) throw new FormatException("chuỗi chưa đóng");
                char c = s[i];
                if (c == '"') { i++; return b.ToString(); }
                // A backslash as the very last character is appended as itself; the loop then
                // reaches the end and throws.
                if (c == '\\' && i + 1 < s.Length)
                {
                    char e = s[i + 1]; i += 2;
                    if (e == 'n') b.Append('\n'); else if (e == 'r') b.Append('\r'); else if (e == 't') b.Append('\t');
                    else if (e == 'b') b.Append('\b'); else if (e == 'f') b.Append('\f');
                    else if (e == 'u' && i + 4 <= s.Length) { b.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CI)); i += 4; }
                    else b.Append(e);
                }
                else { b.Append(c); i++; }
            }
        }
    }
}
