/*
 * Reads DCL dialog source text into a table of named definitions and expands a definition into a
 * standalone tile tree. Load keeps parsed files per path and hands the text to Parse. Parse
 * tokenizes once and walks the tokens with a shared cursor through Next, Peek, Skip and the
 * recursive Body. Resolve then replaces references to other definitions and to the predefined
 * button clusters with copies, so callers get a tree of base tile types unless nesting goes past
 * 30 levels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorvoLia
{
    /// <summary>
    /// One tile in the tree: Type is the tile type or the name of a referenced definition, and Name
    /// is set only for named entries. Attribute lookups ignore key case.
    /// </summary>
    public class KtDclNode
    {
        public string Type = "", Name = "";
        public Dictionary<string, string> Attr = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<KtDclNode> Kids = new List<KtDclNode>();
        public string Get(string k, string fb) { string v; return Attr.TryGetValue(k, out v) ? v : fb; }
        public string Key { get { return Get("key", ""); } }
        public string Label { get { return Get("label", ""); } }
        /// <summary>
        /// True only for the text "true" in any case; a missing attribute or any other value gives
        /// false.
        /// </summary>
        public bool Flag(string k) { return string.Equals(Get(k, ""), "true", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Parses with the invariant culture, so "0.5" reads the same on every locale; a missing or
        /// unparsable value falls back to fb.
        /// </summary>
        public double Num(string k, double fb) { double d; return double.TryParse(Get(k, ""), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d) ? d : fb; }
        /// <summary>
        /// Deep copy: the attributes and every descendant are new objects, so edits to the copy
        /// never reach the source.
        /// </summary>
        public KtDclNode Clone() { var c = new KtDclNode { Type = Type, Name = Name, Attr = new Dictionary<string, string>(Attr, StringComparer.OrdinalIgnoreCase) }; foreach (var k in Kids) c.Kids.Add(k.Clone()); return c; }
    }

    public class KtDclFile
    {
        /// <summary>
        /// Marker put in front of quoted-string tokens, so IsStr can tell a quoted word from a bare
        /// word or punctuation with the same text.
        /// </summary>
        private const char Q = '\x01';
        private List<string> tok;
        private int pos;
        /// <summary>
        /// Parsed files keyed by path, ignoring case; an entry is reused only while the file's last
        /// write time and length both still match.
        /// </summary>
        private static readonly Dictionary<string, Tuple<DateTime, long, KtDclFile>> cache = new Dictionary<string, Tuple<DateTime, long, KtDclFile>>(StringComparer.OrdinalIgnoreCase);
        public static KtDclFile Load(string path)
        {
            var fi = new FileInfo(path);
            Tuple<DateTime, long, KtDclFile> c;
            if (cache.TryGetValue(path, out c) && c.Item1 == fi.LastWriteTimeUtc && c.Item2 == fi.Length) return c.Item3;
            byte[] raw = File.ReadAllBytes(path);
            string text;
            // The strict UTF-8 decoder throws on invalid bytes, and the catch then decodes the
            // same bytes with the system default code page.
            try { text = new System.Text.UTF8Encoding(false, true).GetString(raw); } catch { text = System.Text.Encoding.Default.GetString(raw); }
            var f = Parse(text);
            cache[path] = Tuple.Create(fi.LastWriteTimeUtc, fi.Length, f);
            return f;
        }
        public static KtDclFile Parse(string text)
        {
            var f = new KtDclFile { tok = Tokenize(text), pos = 0 };
            while (f.pos < f.tok.Count)
            {
                string t = f.Next();
                // An include directive and the name after it are dropped; the named file is not
                // read.
                if (t == "@include") { f.Next(); f.Skip(";"); continue; }
                if (t == ";" || t == "}") continue;
                // The top-level form is "name : type", with an optional brace body; any other
                // token is consumed and ignored.
                if (f.Peek(0) == ":")
                {
                    f.Next();
                    var d = new KtDclNode { Name = t, Type = f.Next() };
                    if (f.Peek(0) == "{") { f.Next(); f.Body(d); }
                    // A later definition with the same name, in any case, replaces the earlier
                    // one.
                    f.Defs[t] = d;
                    continue;
                }
            }
            // The tokens are only needed while parsing, so they are released here.
            f.tok = null;
            return f;
        }
        /// <summary>
        /// Past the end, Next and Peek return the empty string, which matches none of the token
        /// tests, so the loops simply run out.
        /// </summary>
        private string Next() { return pos < tok.Count ? tok[pos++] : ""; }
        private string Peek(int a) { return pos + a < tok.Count ? tok[pos + a] : ""; }
        private void Skip(string s) { if (Peek(0) == s) pos++; }
        private static bool IsStr(string t) { return t.Length > 0 && t[0] == Q; }
        private static string Val(string t) { return IsStr(t) ? t.Substring(1) : t; }
        private void Body(KtDclNode n)
        {
            while (pos < tok.Count)
            {
                string t = Next();
                if (t == "}") return;
                if (t == ";") continue;
                // Anonymous child, written ": type { ... }" or ": type;".
                if (t == ":")
                {
                    var c = new KtDclNode { Type = Next() };
                    if (Peek(0) == "{") { Next(); Body(c); } else Skip(";");
                    n.Kids.Add(c);
                    continue;
                }
                // Attribute "name = value". A negative number arrives as "-" plus the number, e.g.
                // width = -3 gives tokens "-" and "3", rejoined here as "-3". The quote marker is
                // stripped, and a repeated name overwrites the earlier value.
                if (Peek(0) == "=")
                {
                    Next();
                    string v = Next();
                    if (v == "-") v = "-" + Next();
                    n.Attr[t] = Val(v);
                    Skip(";");
                    continue;
                }
                // Named child "name : type", with an optional body.
                if (Peek(0) == ":")
                {
                    Next();
                    var c = new KtDclNode { Name = t, Type = Next() };
                    if (Peek(0) == "{") { Next(); Body(c); }
                    n.Kids.Add(c);
                    continue;
                }
                // A bare word such as "spacer;" becomes a child with only that Type. A quoted
                // string not followed by ; } or : is dropped.
                if (Peek(0) == ";" || Peek(0) == "}" || Peek(0) == ":" || !IsStr(t))
                {
                    n.Kids.Add(new KtDclNode { Type = t });
                    Skip(";");
                    continue;
                }
            }
        }
        private static List<string> Tokenize(string s)
        {
            var r = new List<string>();
            int i = 0, n = s.Length;
            while (i < n)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '/' && i + 1 < n && s[i + 1] == '/') { while (i < n && s[i] != '\n') i++; continue; }
                // An unterminated block comment runs to the end of the text.
                if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? n : e + 2; continue; }
                if (c == '"')
                {
                    var sb = new System.Text.StringBuilder();
                    i++;
                    while (i < n && s[i] != '"')
                    {
                        // \n and \t become control characters; any other escaped character, such
                        // as \" or \\, is kept as itself.
                        if (s[i] == '\\' && i + 1 < n) { char d = s[i + 1]; sb.Append(d == 'n' ? '\n' : d == 't' ? '\t' : d); i += 2; } else sb.Append(s[i++]);
                    }
                    i++;
                    r.Add(Q + sb.ToString());
                    continue;
                }
                if ("{}:;=".IndexOf(c) >= 0) { r.Add(c.ToString()); i++; continue; }
                // A minus sign is its own token even before a digit, which is why Body rejoins it.
                // Inside a word such as a-b it stays part of the word.
                if (c == '-') { r.Add("-"); i++; continue; }
                int st = i;
                while (i < n && !char.IsWhiteSpace(s[i]) && "{}:;=\"".IndexOf(s[i]) < 0) i++;
                r.Add(s.Substring(st, i - st));
            }
            return r;
        }
        /// <summary>
        /// Top-level definitions by name, ignoring case; Parse fills it and Resolve looks types up
        /// in it.
        /// </summary>
        public Dictionary<string, KtDclNode> Defs = new Dictionary<string, KtDclNode>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Builds a button tile with optional default and cancel flags.
        /// </summary>
        private static KtDclNode Btn(string key, string label, bool def, bool cancel)
        {
            var b = new KtDclNode { Type = "button" };
            b.Attr["key"] = key;
            b.Attr["label"] = label;
            if (def) b.Attr["is_default"] = "true";
            if (cancel) b.Attr["is_cancel"] = "true";
            return b;
        }
        /// <summary>
        /// Built-in tile types, which Resolve copies as they are even if a definition with the same
        /// name exists.
        /// </summary>
        private static readonly HashSet<string> Base = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "dialog", "row", "column", "boxed_row", "boxed_column", "radio_row", "radio_column", "boxed_radio_row", "boxed_radio_column",
            "edit_box", "text", "button", "toggle", "popup_list", "list_box", "image", "image_button", "radio_button", "spacer", "spacer_0", "spacer_1",
            "slider", "paragraph", "text_part", "concatenation" };
        /// <summary>
        /// Returns a new tree, but any node reached past 30 levels comes back as itself, neither
        /// expanded nor copied.
        /// </summary>
        public KtDclNode Resolve(KtDclNode n, int depth)
        {
            if (depth > 30) return n;
            KtDclNode r;
            string t = n.Type.ToLowerInvariant();
            KtDclNode dd;
            // The predefined clusters expand to fixed button rows or an error text. The
            // reference's own attributes are laid over the result after the switch.
            switch (t)
            {
                case "ok_only":
                    r = new KtDclNode { Type = "row" };
                    r.Kids.Add(Btn("accept", "OK", true, true));
                    break;
                case "ok_cancel":
                    r = new KtDclNode { Type = "row" };
                    r.Kids.Add(Btn("accept", "OK", true, false));
                    r.Kids.Add(Btn("cancel", "Cancel", false, true));
                    break;
                case "ok_cancel_help":
                case "ok_cancel_help_info":
                    r = new KtDclNode { Type = "row" };
                    r.Kids.Add(Btn("accept", "OK", true, false));
                    r.Kids.Add(Btn("cancel", "Cancel", false, true));
                    r.Kids.Add(Btn("help", "Help...", false, false));
                    if (t == "ok_cancel_help_info") r.Kids.Add(Btn("info", "Info...", false, false));
                    break;
                case "errtile": r = new KtDclNode { Type = "text" }; r.Attr["key"] = "error"; break;
                case "ok_cancel_help_errtile":
                    r = new KtDclNode { Type = "column" };
                    // ok_cancel_help_errtile stacks the help button row above the error text.
                    r.Kids.Add(Resolve(new KtDclNode { Type = "ok_cancel_help" }, depth + 1));
                    r.Kids.Add(Resolve(new KtDclNode { Type = "errtile" }, depth + 1));
                    break;
                default:
                    // Base types, unknown types and a definition whose type names itself are
                    // copied, with their children resolved.
                    if (Base.Contains(t) || !Defs.TryGetValue(n.Type, out dd) || ReferenceEquals(dd, n))
                    {
                        r = new KtDclNode { Type = n.Type, Name = n.Name, Attr = new Dictionary<string, string>(n.Attr, StringComparer.OrdinalIgnoreCase) };
                        foreach (var k in n.Kids) r.Kids.Add(Resolve(k, depth + 1));
                        return r;
                    }
                    // The definition is expanded and copied, so the shared Defs entry is never
                    // changed. The reference's attributes override its attributes, and the
                    // reference's children are appended after the definition's own.
                    r = Resolve(dd, depth + 1).Clone();
                    foreach (var kv in n.Attr) r.Attr[kv.Key] = kv.Value;
                    foreach (var k in n.Kids) r.Kids.Add(Resolve(k, depth + 1));
                    return r;
            }
            foreach (var kv in n.Attr) r.Attr[kv.Key] = kv.Value;
            return r;
        }
    }
}
