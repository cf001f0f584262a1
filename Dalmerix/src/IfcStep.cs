/*
 * Streams an IFC model as ISO-10303-21 text to a caller-supplied TextWriter. The constructor
 * writes the HEADER section and opens DATA immediately, then each `Add` writes one `#n=TYPE(...)`
 * line with the next instance number. Attribute values are encoded recursively by `Val`, and
 * `Close` or `Dispose` writes the trailer once. `Gid` derives a 22-character IFC GlobalId from a
 * key string, so the same key always yields the same GlobalId.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.IO;

namespace TorvoLia
{
    // STEP writer siêu nhẹ cho IFC (ISO-10303-21 text).
    public sealed class IfcStep : IDisposable
    {
        /// <summary>
        /// Compared by reference in `Val`; they stand for STEP's unset `$` and derived `*`
        /// attribute markers.
        /// </summary>
        public static readonly object Unset = new object();   // $
        public static readonly object Derived = new object(); // *
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        private readonly TextWriter w;
        /// <summary>
        /// The last instance number issued; `Count` therefore equals the number of entities
        /// written.
        /// </summary>
        private int n;
        private bool closed;

        public int Count { get { return n; } }

        /// <summary>
        /// Wrappers that choose the STEP encoding: an entity reference `#id`, an enumeration
        /// `.NAME.`, or a typed value such as `IFCLABEL('x')`.
        /// </summary>
        public sealed class Ref { public readonly int Id; public Ref(int id) { Id = id; } }
        public sealed class En { public readonly string Name; public En(string n) { Name = n; } }
        public sealed class Typed { public readonly string Type; public readonly object Value; public Typed(string t, object v) { Type = t; Value = v; } }

        public IfcStep(TextWriter tw, string fileName, DateTime time, string author, string system,
                       string schema = "IFC2X3", string description = "ViewDefinition [CoordinationView_V2.0]")
        {
            w = tw;
            w.Write("ISO-10303-21;\nHEADER;\n");
            w.Write("FILE_DESCRIPTION((" + Str(description) + "),'2;1');\n");
            // Follows the STEP FILE_NAME field order: the author fills both the author and
            // organization slots, and the system name fills both the preprocessor and
            // originating-system slots.
            w.Write("FILE_NAME(" + Str(fileName) + ",'" + time.ToString("yyyy-MM-dd'T'HH:mm:ss", IC) + "',(" + Str(author) + "),(" + Str(author) + ")," + Str(system) + "," + Str(system) + ",'');\n");
            w.Write("FILE_SCHEMA(('" + schema + "'));\nENDSEC;\nDATA;\n");
        }

        public Ref Add(string type, params object[] attrs)
        {
            // Pre-increment makes the first entity `#1`; the type name is upper-cased.
            int id = ++n;
            var sb = new StringBuilder(64);
            sb.Append('#').Append(id).Append('=').Append(type.ToUpperInvariant()).Append('(');
            for (int i = 0; i < attrs.Length; i++) { if (i > 0) sb.Append(','); Val(sb, attrs[i]); }
            sb.Append(");\n");
            w.Write(sb.ToString());
            return new Ref(id);
        }

        public void Close()
        {
            // The flag makes a second Close or Dispose a no-op, so the trailer is written once;
            // the writer is flushed but left open for its owner.
            if (closed) return; closed = true;
            w.Write("ENDSEC;\nEND-ISO-10303-21;\n");
            w.Flush();
        }
        public void Dispose() { Close(); }

        public static string Val(object a) { var sb = new StringBuilder(); Val(sb, a); return sb.ToString(); }
        private static void Val(StringBuilder sb, object a)
        {
            // The order of checks matters: null and Unset become `$`, and strings are tested
            // before IEnumerable so they are not written as a list of characters.
            if (a == null || a == Unset) { sb.Append('$'); return; }
            if (a == Derived) { sb.Append('*'); return; }
            if (a is bool) { sb.Append((bool)a ? ".T." : ".F."); return; }
            var r = a as Ref; if (r != null) { sb.Append('#').Append(r.Id); return; }
            var e = a as En; if (e != null) { sb.Append('.').Append(e.Name).Append('.'); return; }
            var tv = a as Typed; if (tv != null) { sb.Append(tv.Type.ToUpperInvariant()).Append('('); Val(sb, tv.Value); sb.Append(')'); return; }
            var s = a as string; if (s != null) { sb.Append(Str(s)); return; }
            if (a is int) { sb.Append(((int)a).ToString(IC)); return; }
            if (a is long) { sb.Append(((long)a).ToString(IC)); return; }
            if (a is double) { sb.Append(Real((double)a)); return; }
            // Other enumerables, such as arrays or lists, become a parenthesised, comma-separated
            // list with each item encoded recursively.
            var list = a as IEnumerable;
            if (list != null)
            {
                sb.Append('(');
                bool first = true;
                foreach (var o in list) { if (!first) sb.Append(','); first = false; Val(sb, o); }
                sb.Append(')');
                return;
            }
            // Any other type, for example float or decimal, is rejected rather than written.
            throw new ArgumentException("giá trị STEP không rõ: " + a);
        }

        public static string Real(double v)
        {
            if (double.IsNaN(v) || double.IsInfinity(v)) v = 0;
            // Example: 1.5 becomes "1.500000" and then "1.5", and 2 becomes "2.", keeping the
            // trailing dot STEP reals need. A tiny negative value rounds to "-0." and is
            // normalised to "0."; NaN and infinity are written as "0.".
            string s = v.ToString("F6", IC).TrimEnd('0');
            return s == "-0." ? "0." : s;
        }

        /// <summary>
        /// Quotes the string for STEP: printable ASCII is copied with `\` and `'` doubled,
        /// surrogate pairs become `\X4\` with eight hex digits, and all other characters, including
        /// control characters, are collected into `\X2\` runs. Example: "Tầng" gives
        /// 'T\X2\1EA7\X0\ng'.
        /// </summary>
        public static string Str(string s)
        {
            var o = new StringBuilder("'");
            // Gộp ký tự >127 thành MỘT \X2\...\X0\ liên tục.
            var buf = new List<int>();
            Action flush = () =>
            {
                if (buf.Count == 0) return;
                o.Append("\\X2\\");
                foreach (int cp in buf) o.Append(cp.ToString("X4", IC));
                o.Append("\\X0\\"); buf.Clear();
            };
            s = s ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                int cp = (int)ch;
                if (cp >= 32 && cp < 127)
                {
                    flush();
                    o.Append(ch == '\\' ? "\\\\" : (ch == '\'' ? "''" : ch.ToString()));
                }
                else if (char.IsHighSurrogate(ch) && i + 1 < s.Length)
                {
                    flush();
                    o.Append("\\X4\\").Append(char.ConvertToUtf32(ch, s[i + 1]).ToString("X8", IC)).Append("\\X0\\");
                    i++;
                }
                else buf.Add(cp);
            }
            flush();
            o.Append('\'');
            return o.ToString();
        }

        /// <summary>
        /// The 64-character alphabet of IFC compressed GUIDs, indexed by six-bit values.
        /// </summary>
        private const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";
        public static string Gid(string key)
        {
            byte[] h;
            // A fixed prefix is added before hashing, so the result depends only on the key.
            using (var md5 = MD5.Create()) h = md5.ComputeHash(Encoding.UTF8.GetBytes("dalmerix:" + key));
            var chars = new char[22];
            // The 128 hash bits are read from the last byte backwards, and each six-bit group is
            // written from the right end of the string. Character 21 gets bits 0 to 5 from the low
            // bits of h[15]; character 0 has only bits 126 and 127, so it is always one of '0' to
            // '3'.
            for (int g = 0; g < 22; g++)
            {
                int bits = 0;
                for (int b = 0; b < 6; b++)
                {
                    int bitIndex = 6 * g + b;
                    if (bitIndex >= 128) break;
                    int byteIdx = 15 - bitIndex / 8, bitInByte = bitIndex % 8;
                    if (((h[byteIdx] >> bitInByte) & 1) != 0) bits |= (1 << b);
                }
                chars[21 - g] = Alphabet[bits];
            }
            return new string(chars);
        }
    }
}
