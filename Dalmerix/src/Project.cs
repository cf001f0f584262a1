/*
 * Holds a project's settings and items, and converts them to and from a line-based text format.
 * Project keeps global numbers and strings in N and S, along with grid text, an optional origin,
 * and the selected item's Id in Sel. Each Mong holds its own numbers in P and its own text in T.
 * New items and loaded items both start from Defs defaults and pass through Calc.SyncSpans.
 * Serialize writes one pipe-separated record per line, and Parse reads those lines back onto a
 * Blank project, then upgrades any file that has no tcvn18 setting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace TorvoLia
{
    public class Fld
    {
        public string K, L; public string U; public string T;
        public double[] OV; public string[] OL;
        public Fld(string k, string l, string u, string t)
        {
            K = k; L = l; U = u; T = t;
        }
        /// <summary>
        /// Returns the same instance so option values and labels can be chained onto the
        /// constructor call.
        /// </summary>
        public Fld Opt(double[] v, string[] l)
        {
            OV = v; OL = l; return this;
        }
    }
    public class Grp
    {
        public string Name; public Fld[] F; public Grp(string n, params Fld[] f)
        {
            Name = n; F = f;
        }
    }
    public class Mong
    {
        public string Id;
        public string Type;
        public string Name;               // tên hiển thị: MĐ1, MĐ2...
        public string OrigName;            // tên khi tách từ dự án
        /// <summary>
        /// Returns an empty string rather than null for a missing key, just as V returns 0 for a
        /// missing number.
        /// </summary>
        public string TS(string k)
        {
            string s; return T.TryGetValue(k, out s) ? s : "";
        }
        public int Qty = 1;
        /// <summary>
        /// The flag is stored in P under "_qa", so it is saved, parsed and cloned with the other
        /// numbers; a missing key counts as true, as does any value above 0.
        /// </summary>
        public bool QtyAuto { get { double v; return !P.TryGetValue("_qa", out v) || v > 0; } set { P["_qa"] = value ? 1 : 0; } }
        /// <summary>
        /// With auto quantity on, a positive placed count wins: placed 3 gives 3, while placed 0
        /// falls back to Qty.
        /// </summary>
        public int CountFor(int placed) { return (QtyAuto && placed > 0) ? placed : Qty; }
        public Dictionary<string, double> P = new Dictionary<string, double>();
        public Dictionary<string, string> T = new Dictionary<string, string>();
        public double V(string k)
        {
            double v; return P.TryGetValue(k, out v) ? v : 0;
        }
        /// <summary>
        /// The copy gets a new 10-character Id taken from the start of a GUID's hex digits and
        /// copies Type, Name, Qty, P and T entry by entry; OrigName is not copied.
        /// </summary>
        public Mong Clone()
        {
            Mong m = new Mong
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 10),
                Type = this.Type,
                Name = this.Name,
                Qty = this.Qty
            };
            foreach (KeyValuePair<string, double> kv in P)
                m.P[kv.Key] = kv.Value;
            foreach (KeyValuePair<string, string> kv in T)
                m.T[kv.Key] = kv.Value;
            return m;
        }
    }

    public class Project
    {
        public Dictionary<string, double> N = new Dictionary<string, double>();
        public Dictionary<string, string> S = new Dictionary<string, string>();
        public List<Mong> Items = new List<Mong>();
        public string GridX = "3600 4200 3600 3600", GridY = "4500 4500";
        public string Sel;
        public double OriginX, OriginY; public bool HasOrigin;   // (0,0) = góc TRÁI DƯỚI trên bản vẽ
        /// <summary>
        /// Falls back to the first item when Sel is null or matches no Id, and yields null only
        /// when Items is empty.
        /// </summary>
        public Mong Current
        {
            get { Mong m = Items.FirstOrDefault(i => i.Id == Sel); return m ?? Items.FirstOrDefault(); }
        }
        /// <summary>
        /// The name match ignores case and returns the first hit, or null when nothing matches.
        /// </summary>
        public Mong Find(string name)
        {
            return Items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// P and T are filled from the type's defaults before SyncSpans runs, so it sees every
        /// default key.
        /// </summary>
        public static Mong NewItem(string type, string name)
        {
            Mong m = new Mong { Id = Guid.NewGuid().ToString("N").Substring(0, 10), Type = type, Name = name, Qty = 1 };
            foreach (KeyValuePair<string, double> kv in Defs.Def(type))
                m.P[kv.Key] = kv.Value;
            foreach (KeyValuePair<string, string> kv in Defs.DefT(type))
                m.T[kv.Key] = kv.Value;
            Calc.SyncSpans(m);
            return m;
        }
        /// <summary>
        /// Takes the highest integer after the type's prefix and adds one: with names pre1, pre3
        /// and preX the result is pre4. Names whose suffix is not an integer are skipped, and with
        /// no matches the result is pre1.
        /// </summary>
        public string NextName(string type)
        {
            string pre = Defs.Prefix[type];
            int max = 0;
            int n;
            foreach (Mong m in Items)
                if (m.Name.StartsWith(pre, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(m.Name.Substring(pre.Length), out n) && n > max)
                    max = n;
            return pre + (max + 1);
        }
        public static Project Blank()
        {
            Project p = new Project();
            foreach (KeyValuePair<string, double> kv in Defs.ProjectN) p.N[kv.Key] = kv.Value;
            foreach (KeyValuePair<string, string> kv in Defs.ProjectS) p.S[kv.Key] = kv.Value;
            // Setting tcvn18 here means any save of this project writes an N|tcvn18 line, which
            // keeps Parse from migrating it later.
            p.N["tcvn18"] = 1;
            return p;
        }
        // ---- serialize: mỗi dòng "LOẠI|a|b|c" ----
        static string Inv(double v) { return v.ToString("R", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Pipes and line breaks would break the record layout, so they are replaced before
        /// writing; keys are written unchanged.
        /// </summary>
        static string Clean(string s) { return (s ?? "").Replace("|", "/").Replace("\r", " ").Replace("\n", " "); }
        public List<string> Serialize()
        {
            List<string> L = new List<string>();
            // Parse ignores this V line, because its switch has no case for that tag.
            L.Add("V|1");
            foreach (KeyValuePair<string, double> kv in N) L.Add("N|" + kv.Key + "|" + Inv(kv.Value));
            foreach (KeyValuePair<string, string> kv in S) L.Add("S|" + kv.Key + "|" + Clean(kv.Value));
            L.Add("GX|" + Clean(GridX));
            L.Add("GY|" + Clean(GridY));
            if (HasOrigin) L.Add("GO|" + Inv(OriginX) + "|" + Inv(OriginY));
            if (Sel != null) L.Add("SEL|" + Sel);
            foreach (Mong m in Items)
            {
                // Record layout is I|Id|Type|Name|Qty|k=v;...|k=v;...; text values also lose ';'
                // and '=', so the last field splits back into the same pairs.
                L.Add("I|" + m.Id + "|" + m.Type + "|" + Clean(m.Name) + "|" + m.Qty + "|"
                    + string.Join(";", m.P.Select(kv => kv.Key + "=" + Inv(kv.Value)))
                    + "|" + string.Join(";", m.T.Select(kv => kv.Key + "=" + Clean(kv.Value).Replace(";", " ").Replace("=", " "))));
            }
            return L;
        }
        /// <summary>Nâng cấp dự án tạo theo cách cũ lên TCVN 18: các giá trị mặc định cũ
        /// được thay bằng giá trị mới đúng một lần.</summary>
        static void MigrateTcvn(Project p)
        {
            // A value is replaced only while it still equals the old default within 1e-9, so a
            // setting the user changed keeps its value.
            Action<string, double, double> patch = (k, oldV, newV) =>
            {
                double v;
                if (p.N.TryGetValue(k, out v) && Math.Abs(v - oldV) < 1e-9) p.N[k] = newV;
            };
            patch("kLap", 40, 0);
            patch("kLapD", 40, 0);
            patch("c", 25, 40);
            foreach (Mong it in p.Items)
            {
                Action<string, double, double> pf = (k, oldV, newV) =>
                {
                    double v;
                    if (it.P.TryGetValue(k, out v) && Math.Abs(v - oldV) < 1e-9) it.P[k] = newV;
                };
                // Patches depend on Type: for example, an item of type dam with neo exactly 300
                // becomes 0, while neo 350 stays.
                if (it.Type == "san" || it.Type == "thang") pf("a", 15, 20);
                if (it.Type == "ovang") pf("a", 15, 30);
                if (it.Type == "giang") pf("neo", 400, 0);
                if (it.Type == "dam") pf("neo", 300, 0);
                if (it.Type == "bang") pf("neo", 300, 0);
            }
            // Marking the project stops a later save and load from running the migration again.
            p.N["tcvn18"] = 1;
        }
        public static Project Parse(IEnumerable<string> lines)
        {
            // Starting from Blank means settings missing from the file keep their defaults, while
            // each line found overwrites its key.
            Project p = Blank();
            bool tcvn = false;
            foreach (string line in lines)
            {
                if (string.IsNullOrEmpty(line)) continue;
                // Fields are split on every pipe, which Serialize never leaves inside a value.
                string[] a = line.Split(new char[] { '|' });
                switch (a[0])
                {
                    case "N":
                        {
                            double v;
                            if (a.Length > 2 && double.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                                p.N[a[1]] = v;
                            // The flag depends on the key alone, even when its value fails to
                            // parse.
                            if (a.Length > 1 && a[1] == "tcvn18") tcvn = true;
                            break;
                        }
                    case "S":
                        if (a.Length > 2) p.S[a[1]] = a[2];
                        break;
                    case "GX":
                        if (a.Length > 1) p.GridX = a[1];
                        break;
                    case "GY":
                        if (a.Length > 1) p.GridY = a[1];
                        break;
                    case "GO":
                        {
                            double gx, gy;
                            if (a.Length > 2
                                && double.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out gx)
                                && double.TryParse(a[2], NumberStyles.Float, CultureInfo.InvariantCulture, out gy))
                            {
                                p.OriginX = gx; p.OriginY = gy; p.HasOrigin = true;
                            }
                            break;
                        }
                    case "SEL":
                        if (a.Length > 1) p.Sel = a[1];
                        break;
                    case "I":
                        // Records with fewer than six fields or an unknown type are dropped.
                        if (a.Length >= 6 && Defs.Prefix.ContainsKey(a[2]))
                        {
                            // NewItem supplies a default for every parameter, then the stored
                            // pairs overwrite them, so keys absent from the file keep their
                            // default values.
                            Mong m = NewItem(a[2], a[3]);
                            m.Id = a[1];
                            int q;
                            if (int.TryParse(a[4], out q)) m.Qty = q;
                            foreach (string kv in a[5].Split(new char[] { ';' }))
                            {
                                int e = kv.IndexOf('=');
                                double v;
                                if (e > 0 && double.TryParse(kv.Substring(e + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                                    m.P[kv.Substring(0, e)] = v;
                            }
                            // A thang record whose numbers carry no loai key gets loai -1.
                            if (m.Type == "thang" && !a[5].Split(new char[] { ';' }).Any(kv => kv.StartsWith("loai=")))
                                m.P["loai"] = -1;     // dữ liệu cũ
                            if (a.Length > 6)
                                foreach (string kv in a[6].Split(new char[] { ';' }))
                                {
                                    int e = kv.IndexOf('=');
                                    // Splitting at the first '=' keeps any later '=' as part of
                                    // the value.
                                    if (e > 0) m.T[kv.Substring(0, e)] = kv.Substring(e + 1);
                                }
                            // SyncSpans runs again because the loaded values replaced those it saw
                            // inside NewItem.
                            Calc.SyncSpans(m);
                            p.Items.Add(m);
                        }
                        break;
                }
            }
            // Files with no N|tcvn18 line are migrated only after all items are read, so the item
            // patches compare against the loaded values.
            if (!tcvn) MigrateTcvn(p);       // dự án từ bản trước đó: nâng cấp một lần
            return p;
        }
    }
}
