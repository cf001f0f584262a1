// Part of the plain stand-in for AutoCAD's API: field-by-field copy, compare, id translation and text form of objects.
// DBObject.cs says what a subclass must do for this to work (plain instance fields).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    static class ObjState
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        sealed class RefEq : IEqualityComparer<object>
        {
            internal static readonly RefEq I = new RefEq();
            public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(object o) { return RuntimeHelpers.GetHashCode(o); }
        }

        // ---- fields ----
        static readonly Dictionary<Type, FieldInfo[]> fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, string[]> names = new Dictionary<Type, string[]>();
        internal static readonly FieldInfo OwnerField = typeof(DBObject).GetField("ownerId", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>Every instance field of t and its bases that is state (not [NonSerialized], not DisposableWrapper's).</summary>
        internal static FieldInfo[] Fields(Type t)
        {
            lock (fields)
            {
                FieldInfo[] f;
                if (fields.TryGetValue(t, out f)) return f;
                var l = new List<FieldInfo>();
                for (Type b = t; b != null && b != typeof(object) && b != typeof(DisposableWrapper) && b != typeof(ValueType); b = b.BaseType)
                    foreach (var fi in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!fi.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(fi.FieldType)) l.Add(fi);
                f = l.ToArray();
                var n = f.Select(x => f.Count(y => y.Name == x.Name) > 1 ? x.DeclaringType.Name + ":" + x.Name : x.Name).ToArray();
                fields[t] = f; names[t] = n;
                return f;
            }
        }
        static string[] Names(Type t) { Fields(t); lock (fields) return names[t]; }

        static bool Atom(Type t) { return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(ObjectId) || t == typeof(Handle); }
        /// <summary>Values shared rather than copied: other drawing objects, drawings, types, delegates.</summary>
        static bool Shared(object v)
        { return v is DBObject || v is Database || v is Type || v is Delegate || v is MemberInfo || v is Transaction || v is TransactionManager; }

        static readonly Dictionary<Type, bool> plain = new Dictionary<Type, bool>();
        /// <summary>A struct whose fields hold no reference (a boxed copy is a full copy).</summary>
        static bool Plain(Type t)
        {
            if (Atom(t)) return true;
            if (!t.IsValueType) return false;
            lock (plain) { bool p; if (plain.TryGetValue(t, out p)) return p; plain[t] = false; }
            bool r = Fields(t).All(f => Plain(f.FieldType));
            lock (plain) plain[t] = r;
            return r;
        }

        // ---- copy ----
        /// <summary>A new instance with copies of src's fields. Inner references to src point at the copy when forClone,
        /// else at src itself (a rollback snapshot).</summary>
        internal static DBObject Copy(DBObject src, bool forClone)
        {
            var c = (DBObject)FormatterServices.GetUninitializedObject(src.GetType());
            var memo = new Dictionary<object, object>(RefEq.I);
            memo[src] = forClone ? (object)c : src;
            foreach (var f in Fields(src.GetType())) f.SetValue(c, CopyValue(f.GetValue(src), memo));
            return c;
        }
        /// <summary>Puts snapshot values back into the live object.</summary>
        internal static void Restore(DBObject target, DBObject snap)
        { foreach (var f in Fields(target.GetType())) f.SetValue(target, f.GetValue(snap)); }

        static object CopyValue(object v, Dictionary<object, object> memo)
        {
            if (v == null) return null;
            Type t = v.GetType();
            if (Atom(t)) return v;
            object m;
            if (!t.IsValueType && memo.TryGetValue(v, out m)) return m;
            if (Shared(v)) return v;
            if (t.IsValueType)
            {
                if (Plain(t)) return v;
                object box = FormatterServices.GetUninitializedObject(t);
                foreach (var f in Fields(t)) f.SetValue(box, CopyValue(f.GetValue(v), memo));
                return box;
            }
            var arr = v as Array;
            if (arr != null)
            {
                Type et = t.GetElementType();
                if (arr.Rank > 1 || Plain(et)) { var cl = (Array)arr.Clone(); memo[v] = cl; return cl; }
                var na = Array.CreateInstance(et, arr.Length); memo[v] = na;
                for (int i = 0; i < arr.Length; i++) na.SetValue(CopyValue(arr.GetValue(i), memo), i);
                return na;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v; var nl = (IList)Activator.CreateInstance(t, src.Count); memo[v] = nl;
                foreach (var x in src) nl.Add(CopyValue(x, memo));
                return nl;
            }
            object c = FormatterServices.GetUninitializedObject(t);
            memo[v] = c;
            foreach (var f in Fields(t)) f.SetValue(c, CopyValue(f.GetValue(v), memo));
            return c;
        }

        // ---- compare ----
        internal static bool Same(DBObject a, DBObject b)
        {
            var seen = new HashSet<object>(RefEq.I);
            return Fields(a.GetType()).All(f => SameValue(f.GetValue(a), f.GetValue(b), seen));
        }
        static bool SameValue(object a, object b, HashSet<object> seen)
        {
            if (a == null || b == null) return a == null && b == null;
            Type t = a.GetType();
            if (t != b.GetType()) return false;
            if (Atom(t)) return a.Equals(b);
            if (Shared(a)) return ReferenceEquals(a, b);
            if (!t.IsValueType) { if (ReferenceEquals(a, b)) return true; if (!seen.Add(a)) return true; }
            var aa = a as Array;
            if (aa != null)
            {
                var ba = (Array)b; if (aa.Length != ba.Length) return false;
                var ea = aa.GetEnumerator(); var eb = ba.GetEnumerator();
                while (ea.MoveNext() && eb.MoveNext()) if (!SameValue(ea.Current, eb.Current, seen)) return false;
                return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList la = (IList)a, lb = (IList)b; if (la.Count != lb.Count) return false;
                for (int i = 0; i < la.Count; i++) if (!SameValue(la[i], lb[i], seen)) return false;
                return true;
            }
            foreach (var f in Fields(t)) if (!SameValue(f.GetValue(a), f.GetValue(b), seen)) return false;
            return true;
        }

        // ---- ObjectId fields ----
        static readonly Dictionary<Type, bool> hasIds = new Dictionary<Type, bool>();
        static bool HasIds(Type t)
        {
            if (t == typeof(ObjectId)) return true;
            if (Atom(t) || typeof(DBObject).IsAssignableFrom(t) || typeof(Database).IsAssignableFrom(t)) return false;
            if (t.IsArray) return HasIds(t.GetElementType());
            if (!t.IsValueType && !t.IsSealed && !(t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))) return true;
            lock (hasIds) { bool h; if (hasIds.TryGetValue(t, out h)) return h; hasIds[t] = true; }
            bool r = t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? HasIds(t.GetGenericArguments()[0])
                   : Fields(t).Any(f => HasIds(f.FieldType));
            lock (hasIds) hasIds[t] = r;
            return r;
        }

        /// <summary>Replaces every ObjectId held in o's fields (through lists, arrays, structs, plain objects) by map(id);
        /// the owner field is left out when skipOwner. map may just look (return its argument).</summary>
        internal static void Xlate(DBObject o, Func<ObjectId, ObjectId> map, bool skipOwner)
        {
            var seen = new HashSet<object>(RefEq.I);
            foreach (var f in Fields(o.GetType()))
            {
                if (skipOwner && f == OwnerField) continue;
                if (!HasIds(f.FieldType)) continue;
                f.SetValue(o, XlateValue(f.GetValue(o), map, seen));
            }
        }
        static object XlateValue(object v, Func<ObjectId, ObjectId> map, HashSet<object> seen)
        {
            if (v == null) return null;
            if (v is ObjectId) return map((ObjectId)v);
            Type t = v.GetType();
            if (!HasIds(t) || Shared(v)) return v;
            if (!t.IsValueType && !seen.Add(v)) return v;
            var arr = v as Array;
            if (arr != null)
            {
                if (arr.Rank == 1) for (int i = 0; i < arr.Length; i++) arr.SetValue(XlateValue(arr.GetValue(i), map, seen), i);
                return v;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)v; for (int i = 0; i < l.Count; i++) l[i] = XlateValue(l[i], map, seen);
                return v;
            }
            foreach (var f in Fields(t)) if (HasIds(f.FieldType) || f.FieldType == typeof(object)) f.SetValue(v, XlateValue(f.GetValue(v), map, seen));
            return v;
        }
        /// <summary>The ids o refers to (not its owner).</summary>
        internal static List<ObjectId> Ids(DBObject o)
        {
            var l = new List<ObjectId>();
            Xlate(o, id => { if (!id.IsNull) l.Add(id); return id; }, true);
            return l;
        }

        // ---- text form (SaveAs / ReadDwgFile) ----
        // value := ~ | "string" | number | True | False | #HEX (ObjectId; #0 null) | @HEX (a drawing object)
        //        | [ value ... ] (array, List<T>) | { field value ... } (struct or object) ; "(type) value" when the
        //        value's type is not the declared one.
        internal static void Write(StringBuilder sb, object v, Type declared, Database db)
        {
            if (v == null) { sb.Append('~'); return; }
            Type t = v.GetType();
            if (t != declared && !(declared.IsEnum && t == declared)) sb.Append('(').Append(TypeName(t)).Append(')');
            if (v is string) { Quote(sb, (string)v); return; }
            if (v is ObjectId) { var id = (ObjectId)v; sb.Append('#').Append(id.IsValid && id.Database == db ? id.Handle.ToString() : "0"); return; }
            if (v is Handle) { sb.Append(((Handle)v).Value.ToString(IC)); return; }
            if (t.IsEnum) { sb.Append(Convert.ToInt64(v, IC).ToString(IC)); return; }
            if (v is double) { sb.Append(((double)v).ToString("R", IC)); return; }
            if (v is float) { sb.Append(((float)v).ToString("R", IC)); return; }
            if (v is bool) { sb.Append((bool)v ? "True" : "False"); return; }
            if (v is char) { sb.Append(((int)(char)v).ToString(IC)); return; }
            if (v is IntPtr) { sb.Append(((IntPtr)v).ToInt64().ToString(IC)); return; }
            if (t.IsPrimitive || v is decimal) { sb.Append(Convert.ToString(v, IC)); return; }
            var o = v as DBObject;
            if (o != null) { sb.Append('@').Append(o.Database == db ? o.Handle.ToString() : "0"); return; }
            if (Shared(v)) { sb.Append('~'); return; }
            var arr = v as Array;
            if (arr != null || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
            {
                Type et = arr != null ? t.GetElementType() : t.GetGenericArguments()[0];
                if (arr != null && arr.Rank > 1) { WriteFields(sb, v, t, db); return; }
                sb.Append('[');
                foreach (var x in (IEnumerable)v) { sb.Append(' '); Write(sb, x, et, db); }
                sb.Append(" ]");
                return;
            }
            WriteFields(sb, v, t, db);
        }
        static void WriteFields(StringBuilder sb, object v, Type t, Database db)
        {
            var f = Fields(t); var n = Names(t);
            sb.Append('{');
            for (int i = 0; i < f.Length; i++) { sb.Append(' ').Append(n[i]).Append(' '); Write(sb, f[i].GetValue(v), f[i].FieldType, db); }
            sb.Append(" }");
        }
        internal static void WriteObject(StringBuilder sb, DBObject o, Database db) { WriteFields(sb, o, o.GetType(), db); }

        static void Quote(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n"); else if (c == '\r') sb.Append("\\r"); else if (c == '\t') sb.Append("\\t");
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("X4", IC));
                else sb.Append(c);
            }
            sb.Append('"');
        }

        static string TypeName(Type t)
        {
            if (t.Assembly == typeof(ObjState).Assembly || t.Assembly == typeof(object).Assembly) return t.FullName;
            return t.AssemblyQualifiedName;
        }
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
        internal static Type FindType(string n)
        {
            lock (types)
            {
                Type t;
                if (types.TryGetValue(n, out t)) return t;
                var own = typeof(ObjState).Assembly;
                t = own.GetType(n, false) ?? Type.GetType(n, false)
                    ?? Type.GetType(n, an => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == an.Name),
                                    (a, tn, ic) => a != null ? a.GetType(tn, false, ic) : own.GetType(tn, false, ic) ?? Type.GetType(tn, false, ic), false);
                if (t == null) throw new FormatException("unknown type " + n);
                return types[n] = t;
            }
        }

        /// <summary>Reads values written by Write.</summary>
        internal sealed class Reader
        {
            readonly string s; int p; readonly Database db;
            internal Reader(string text, Database db) { s = text; this.db = db; }
            void Skip() { while (p < s.Length && char.IsWhiteSpace(s[p])) p++; }
            internal bool AtEnd { get { Skip(); return p >= s.Length; } }
            string Token()
            {
                Skip(); int b = p;
                while (p < s.Length && !char.IsWhiteSpace(s[p]) && "[]{}()\"".IndexOf(s[p]) < 0) p++;
                if (b == p) throw new FormatException("token expected at " + p);
                return s.Substring(b, p - b);
            }
            char Peek() { Skip(); if (p >= s.Length) throw new FormatException("unexpected end"); return s[p]; }
            void Expect(char c) { if (Peek() != c) throw new FormatException("'" + c + "' expected at " + p); p++; }

            internal object Value(Type declared)
            {
                char c = Peek();
                Type t = declared;
                if (c == '(')
                {
                    p++; int e = s.IndexOf(')', p); t = FindType(s.Substring(p, e - p)); p = e + 1; c = Peek();
                }
                if (c == '~') { p++; return null; }
                if (c == '"') return Str();
                if (c == '#') { p++; return db.IdOf(Convert.ToInt64(Token(), 16)); }
                if (c == '@') { p++; return db.IdOf(Convert.ToInt64(Token(), 16)).Obj; }
                if (c == '[')
                {
                    p++;
                    bool isArr = t.IsArray; Type et = isArr ? t.GetElementType() : t.GetGenericArguments()[0];
                    var items = new List<object>();
                    while (Peek() != ']') items.Add(Value(et));
                    p++;
                    if (isArr) { var a = Array.CreateInstance(et, items.Count); for (int i = 0; i < items.Count; i++) a.SetValue(items[i], i); return a; }
                    var l = (IList)Activator.CreateInstance(t); foreach (var x in items) l.Add(x); return l;
                }
                if (c == '{') { var o = FormatterServices.GetUninitializedObject(t); return Fields(o, t); }
                string tok = Token();
                if (t == typeof(Handle)) return new Handle(long.Parse(tok, IC));
                if (t.IsEnum) return Enum.ToObject(t, long.Parse(tok, IC));
                if (t == typeof(bool)) return tok == "True";
                if (t == typeof(char)) return (char)int.Parse(tok, IC);
                if (t == typeof(IntPtr)) return new IntPtr(long.Parse(tok, IC));
                if (t == typeof(double)) return double.Parse(tok, NumberStyles.Float, IC);
                if (t == typeof(float)) return float.Parse(tok, NumberStyles.Float, IC);
                return Convert.ChangeType(tok, t, IC);
            }
            /// <summary>Reads "{ name value ... }" into the fields of o (a new uninitialized object or box).</summary>
            internal object Fields(object o, Type t)
            {
                Expect('{');
                var f = ObjState.Fields(t); var n = Names(t);
                while (Peek() != '}')
                {
                    string name = Token();
                    int i = Array.IndexOf(n, name);
                    if (i < 0) { Value(typeof(object)); continue; }
                    f[i].SetValue(o, Value(f[i].FieldType));
                }
                p++;
                return o;
            }
            string Str()
            {
                Expect('"'); var sb = new StringBuilder();
                while (s[p] != '"')
                {
                    char c = s[p++];
                    if (c != '\\') { sb.Append(c); continue; }
                    c = s[p++];
                    if (c == 'n') sb.Append('\n'); else if (c == 'r') sb.Append('\r'); else if (c == 't') sb.Append('\t');
                    else if (c == 'u') { sb.Append((char)Convert.ToInt32(s.Substring(p, 4), 16)); p += 4; }
                    else sb.Append(c);
                }
                p++;
                return sb.ToString();
            }
        }
    }
}
