// Part of the plain stand-in for AutoCAD: LISP calls at the command line. There is no LISP engine: an expression
// "(name arg ...)" calls the plug-in's [LispFunction] of that name; its arguments are strings, numbers, nil, T,
// quoted lists, nested calls and the entity names of (entlast) / (handent "hex"), passed in a ResultBuffer with AutoCAD's LispDataType codes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.CommandLine
{
    internal static class Lisp
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        internal sealed class Sym { internal string Name; }
        internal sealed class Quote { internal object Item; }
        // A list; Tail is the second half of a dotted pair, or null.
        internal sealed class LList { internal List<object> Items = new List<object>(); internal object Tail; }
        internal sealed class TAtom { internal static readonly TAtom T = new TAtom(); }
        internal sealed class LispError : System.Exception { internal LispError(string m) : base(m) { } }

        // ---------- reading ----------

        internal static object Read(string text)
        {
            int i = 0;
            object o = ReadOne(text, ref i);
            Skip(text, ref i);
            if (i < text.Length) throw new LispError("extra right paren on input");
            return o;
        }

        // True once the parentheses of the text are balanced (outside strings).
        internal static bool Complete(string text)
        {
            int depth = 0; bool str = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (str) { if (c == '\\') i++; else if (c == '"') str = false; }
                else if (c == '"') str = true;
                else if (c == ';') { while (i < text.Length && text[i] != '\n') i++; }
                else if (c == '(') depth++;
                else if (c == ')') depth--;
            }
            return depth <= 0 && !str;
        }

        /// <summary>
        /// AutoLISP's inline comments written ;| ... |; get no special handling here or in
        /// Complete: a semicolon always skips to the end of the line.
        /// </summary>
        static void Skip(string s, ref int i)
        {
            while (i < s.Length)
            {
                if (char.IsWhiteSpace(s[i])) i++;
                else if (s[i] == ';') { while (i < s.Length && s[i] != '\n') i++; }
                else break;
            }
        }

        static object ReadOne(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw new LispError("malformed list on input");
            char c = s[i];
            if (c == '\'') { i++; return new Quote { Item = ReadOne(s, ref i) }; }
            if (c == '(')
            {
                i++;
                var l = new LList();
                while (true)
                {
                    Skip(s, ref i);
                    if (i >= s.Length) throw new LispError("malformed list on input");
                    if (s[i] == ')') { i++; return l; }
                    if (s[i] == '.' && i + 1 < s.Length && (char.IsWhiteSpace(s[i + 1]) || s[i + 1] == '(') && l.Items.Count > 0)
                    {
                        i++; l.Tail = ReadOne(s, ref i); Skip(s, ref i);
                        if (i >= s.Length || s[i] != ')') throw new LispError("bad dotted pair");
                        i++; return l;
                    }
                    l.Items.Add(ReadOne(s, ref i));
                }
            }
            if (c == ')') throw new LispError("extra right paren on input");
            if (c == '"')
            {
                var sb = new StringBuilder();
                for (i++; i < s.Length && s[i] != '"'; i++)
                {
                    // AutoLISP also reads a backslash followed by three octal digits as one
                    // character; here a backslash before any letter other than n, t, r or e, or
                    // before a digit, only yields that character itself.
                    if (s[i] == '\\' && i + 1 < s.Length)
                    {
                        char e = s[++i];
                        sb.Append(e == 'n' ? '\n' : e == 't' ? '\t' : e == 'r' ? '\r' : e == 'e' ? '\x1b' : e);
                    }
                    else sb.Append(s[i]);
                }
                if (i >= s.Length) throw new LispError("malformed string on input");
                i++; return sb.ToString();
            }
            int st = i;
            while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '(' && s[i] != ')' && s[i] != '\'' && s[i] != '"' && s[i] != ';') i++;
            string tok = s.Substring(st, i - st);
            int n; double d;
            if (int.TryParse(tok, NumberStyles.AllowLeadingSign, IC, out n)) return n;
            if (double.TryParse(tok, NumberStyles.Float, IC, out d)) return d;
            if (tok.Equals("nil", StringComparison.OrdinalIgnoreCase)) return null;
            if (tok.Equals("T", StringComparison.OrdinalIgnoreCase)) return TAtom.T;
            return new Sym { Name = tok };
        }

        // ---------- evaluating ----------

        // Evaluates a call of a registered function; other symbols are unbound (nil), as in AutoLISP.
        internal static object Eval(object x)
        {
            if (x is Quote) return Literal(((Quote)x).Item);
            if (x is Sym) return null;
            var l = x as LList;
            if (l == null) return x;
            if (l.Items.Count == 0) return null;
            var head = l.Items[0] as Sym;
            if (head == null) throw new LispError("bad function: " + Print(Literal(l.Items[0])));
            if (head.Name.Equals("quote", StringComparison.OrdinalIgnoreCase) && l.Items.Count == 2) return Literal(l.Items[1]);
            // AutoLISP's entity names: (entlast) the last model-space entity, (handent "hex") the one with that handle.
            if (head.Name.Equals("entlast", StringComparison.OrdinalIgnoreCase) && l.Items.Count == 1) return Ent(null);
            if (head.Name.Equals("handent", StringComparison.OrdinalIgnoreCase) && l.Items.Count == 2) return Ent(Eval(l.Items[1]) as string ?? "");
            // As AutoLISP, the function is looked up before its arguments are evaluated.
            if (!Plugin.Functions.ContainsKey(head.Name)) throw new LispError("no function definition: " + head.Name.ToUpperInvariant());
            var args = new List<TypedValue>();
            for (int k = 1; k < l.Items.Count; k++) Put(Eval(l.Items[k]), args);
            return Call(head.Name, args);
        }

        // The ObjectId (an entity name) of the live model-space entity with this hex handle, or of the last one when
        // handle is null; nil when there is none.
        static object Ent(string handle)
        {
            long h = -1;
            if (handle != null && !long.TryParse(handle, NumberStyles.HexNumber, IC, out h)) return null;
            Database db = Host.Docs.MdiActiveDocument.Database;
            ObjectId r = ObjectId.Null;
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
                foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
                    if (!id.IsErased && (h < 0 || id.Handle.Value == h)) r = id;
            return r.IsNull ? null : (object)r;
        }

        static object Literal(object x)
        {
            if (x is Quote) { var q = new LList(); q.Items.Add(new Sym { Name = "quote" }); q.Items.Add(Literal(((Quote)x).Item)); return q; }
            var l = x as LList;
            if (l == null) return x;
            if (l.Items.Count == 0 && l.Tail == null) return null;
            var r = new LList { Tail = l.Tail == null ? null : Literal(l.Tail) };
            foreach (object o in l.Items) r.Items.Add(Literal(o));
            return r;
        }

        static object Call(string name, List<TypedValue> args)
        {
            MethodInfo m;
            if (!Plugin.Functions.TryGetValue(name, out m)) throw new LispError("no function definition: " + name.ToUpperInvariant());
            object r = Plugin.Call(m, Host.Docs.MdiActiveDocument, new object[] { args.Count == 0 ? null : new ResultBuffer(args.ToArray()) });
            return FromNet(r);
        }

        // Application.Invoke: the first item names the function, the rest are its arguments.
        internal static ResultBuffer Invoke(ResultBuffer rb)
        {
            TypedValue[] a = rb == null ? new TypedValue[0] : rb.AsArray();
            if (a.Length == 0 || !(a[0].Value is string)) throw new ArgumentException("eInvalidInput: no LISP function name");
            string name = (string)a[0].Value;
            if (!Plugin.Functions.ContainsKey(name)) throw new ArgumentException("eInvalidInput (LISP function not loaded: " + name + ")");
            var vals = new List<TypedValue>();
            Put(Call(name, a.Skip(1).ToList()), vals);
            if (vals.Count == 1 && vals[0].TypeCode == (int)LispDataType.Nil) return null;
            return new ResultBuffer(vals.ToArray());
        }

        // ---------- LISP values <-> ResultBuffer ----------

        // AutoCAD passes a list of 2 or 3 numbers as a point.
        static void Put(object v, List<TypedValue> o)
        {
            if (v == null) { o.Add(new TypedValue((int)LispDataType.Nil)); return; }
            if (v is TAtom) { o.Add(new TypedValue((int)LispDataType.T_atom)); return; }
            if (v is string) { o.Add(new TypedValue((int)LispDataType.Text, v)); return; }
            if (v is int) { int n = (int)v; o.Add(n >= short.MinValue && n <= short.MaxValue ? new TypedValue((int)LispDataType.Int16, (short)n) : new TypedValue((int)LispDataType.Int32, n)); return; }
            if (v is double) { o.Add(new TypedValue((int)LispDataType.Double, v)); return; }
            if (v is Point3d) { o.Add(new TypedValue((int)LispDataType.Point3d, v)); return; }
            if (v is Point2d) { o.Add(new TypedValue((int)LispDataType.Point2d, v)); return; }
            if (v is ObjectId) { o.Add(new TypedValue((int)LispDataType.ObjectId, v)); return; }
            if (v is Sym) { o.Add(new TypedValue((int)LispDataType.Text, ((Sym)v).Name.ToUpperInvariant())); return; }
            var l = (LList)v;
            if (l.Tail == null && (l.Items.Count == 2 || l.Items.Count == 3) && l.Items.All(x => x is int || x is double))
            {
                double[] d = l.Items.Select(x => Convert.ToDouble(x, IC)).ToArray();
                o.Add(d.Length == 2 ? new TypedValue((int)LispDataType.Point2d, new Point2d(d[0], d[1])) : new TypedValue((int)LispDataType.Point3d, new Point3d(d[0], d[1], d[2])));
                return;
            }
            o.Add(new TypedValue((int)LispDataType.ListBegin));
            foreach (object x in l.Items) Put(x, o);
            if (l.Tail != null) { Put(l.Tail, o); o.Add(new TypedValue((int)LispDataType.DottedPair)); }
            else o.Add(new TypedValue((int)LispDataType.ListEnd));
        }

        // A returned .NET value as a LISP value; a buffer of several values is a list.
        static object FromNet(object r)
        {
            if (r == null || r is bool && !(bool)r) return null;
            if (r is bool) return TAtom.T;
            if (r is short || r is int || r is long || r is byte) return Convert.ToInt32(r, IC);
            if (r is float || r is double) return Convert.ToDouble(r, IC);
            if (r is TypedValue) return FromBuffer(new[] { (TypedValue)r });
            var rb = r as ResultBuffer;
            if (rb != null) return FromBuffer(rb.AsArray());
            return r is string || r is Point2d || r is Point3d || r is ObjectId ? r : Convert.ToString(r, IC);
        }

        static object FromBuffer(TypedValue[] a)
        {
            var stack = new Stack<LList>();
            var top = new LList();
            LList cur = top;
            foreach (TypedValue v in a)
            {
                switch (v.TypeCode)
                {
                    case (int)LispDataType.ListBegin: stack.Push(cur); var n = new LList(); cur.Items.Add(n); cur = n; break;
                    case (int)LispDataType.ListEnd: if (stack.Count > 0) cur = stack.Pop(); break;
                    case (int)LispDataType.DottedPair:
                        if (cur.Items.Count > 1) { cur.Tail = cur.Items[cur.Items.Count - 1]; cur.Items.RemoveAt(cur.Items.Count - 1); }
                        if (stack.Count > 0) cur = stack.Pop();
                        break;
                    case (int)LispDataType.Nil: cur.Items.Add(null); break;
                    case (int)LispDataType.T_atom: cur.Items.Add(TAtom.T); break;
                    case (int)LispDataType.Void: break;
                    default: cur.Items.Add(FromNet(v.Value)); break;
                }
            }
            foreach (object o in top.Items) Fix(o);
            return top.Items.Count == 1 ? top.Items[0] : top.Items.Count == 0 ? null : top;
        }

        // An empty list read from a buffer is nil.
        static void Fix(object o)
        {
            var l = o as LList;
            if (l == null) return;
            for (int k = 0; k < l.Items.Count; k++) { var c = l.Items[k] as LList; if (c != null && c.Items.Count == 0 && c.Tail == null) l.Items[k] = null; else Fix(c); }
        }

        // ---------- printing ----------

        internal static string Print(object v)
        {
            if (v == null) return "nil";
            if (v is TAtom) return "T";
            if (v is string) return "\"" + ((string)v).Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\t", "\\t").Replace("\r", "\\r") + "\"";
            if (v is int) return ((int)v).ToString(IC);
            if (v is double) return Real((double)v);
            if (v is Point3d) { var p = (Point3d)v; return "(" + Real(p.X) + " " + Real(p.Y) + " " + Real(p.Z) + ")"; }
            if (v is Point2d) { var p = (Point2d)v; return "(" + Real(p.X) + " " + Real(p.Y) + ")"; }
            if (v is ObjectId) return "<Entity name: " + ((ObjectId)v).Handle.ToString() + ">";
            if (v is Sym) return ((Sym)v).Name.ToUpperInvariant();
            var l = v as LList;
            if (l == null) return Convert.ToString(v, IC);
            if (l.Items.Count == 0 && l.Tail == null) return "nil";
            return "(" + string.Join(" ", l.Items.Select(Print)) + (l.Tail != null ? " . " + Print(l.Tail) : "") + ")";
        }

        static string Real(double d)
        {
            if (Math.Abs(d) < 1e15 && d == Math.Floor(d)) return d.ToString("0", IC) + ".0";
            return d.ToString("G6", IC);
        }
    }
}
