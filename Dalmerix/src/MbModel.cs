/*
 * Data classes for a lot outline, a facade look and a structural model made of levels, columns,
 * beams, slabs, footings and piles, all deriving from MbMore and marked IMbOmitNull. MbLot and
 * MbLook also convert to and from flat string forms: a lot outline becomes one space-separated
 * text, and a look becomes five entries in a string dictionary. Their Clone methods copy the list
 * or dictionary they own, so a copy can be edited without changing the source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace TorvoLia
{
    /// <summary>
    /// Marker attribute with no members, allowed only on fields.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MbSkipAttribute : Attribute
    {
    }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MbOmitEmptyAttribute : Attribute
    {
    }
    public class MbLot : MbMore, IMbOmitNull
    {
        /// <summary>
        /// Outline points; FromExtra and ToExtra read index 0 as x and index 1 as y.
        /// </summary>
        public List<double[]> Poly = new List<double[]>();
        public double North;
        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        /// <summary>
        /// MemberwiseClone would share the list and its arrays, so both are rebuilt with each point
        /// array cloned; a null Poly gives the copy an empty list.
        /// </summary>
        public MbLot Clone() { MbLot x = (MbLot)MemberwiseClone(); x.Poly = (Poly ?? new List<double[]>()).Select(p => (double[])p.Clone()).ToList(); return x; }
        /// <summary>
        /// Parses text such as "0,0 12.5,0 12.5,8" into three points. Repeated spaces are
        /// tolerated, but any token that is not exactly two invariant-culture numbers rejects the
        /// whole string.
        /// </summary>
        public static List<double[]> FromExtra(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            var p = new List<double[]>();
            foreach (string t in s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] c = t.Split(',');
                double x, y;
                if (c.Length != 2 || !double.TryParse(c[0], NumberStyles.Float, CI, out x)
                    || !double.TryParse(c[1], NumberStyles.Float, CI, out y)) return null;
                p.Add(new[] { x, y });
            }
            // Fewer than three points cannot form an outline, so this returns null, as it does for
            // empty or malformed input.
            return p.Count >= 3 ? p : null;
        }
        public static string ToExtra(List<double[]> poly)
        {
            if (poly == null || poly.Count < 3) return null;
            // Each point needs at least two entries. Coordinates are rounded to whole numbers with
            // Math.Round's default to-even rule, so 12.5 becomes "12" and 13.5 becomes "14";
            // fractions are lost in a round trip through FromExtra.
            return string.Join(" ", poly.Select(p => Math.Round(p[0]).ToString(CI) + "," + Math.Round(p[1]).ToString(CI)).ToArray());
        }
    }
    public class MbLook : MbMore, IMbOmitNull
    {
        public string FStyle, Facade, FColor, Rail, SRail;
        public Dictionary<string, string> Materials;
        public MbLook Clone()
        {
            MbLook x = (MbLook)MemberwiseClone();
            if (Materials != null) x.Materials = new Dictionary<string, string>(Materials);
            return x;
        }
        /// <summary>
        /// The order must match ExtraKeys, because ToExtra pairs values and keys by index.
        /// </summary>
        private string[] Vals() { return new[] { FStyle, Facade, FColor, Rail, SRail }; }
        /// <summary>
        /// Materials counts as content here, even though ToExtra does not write it.
        /// </summary>
        public bool IsEmpty { get { return Vals().All(string.IsNullOrEmpty) && (Materials == null || Materials.Count == 0); } }
        public static readonly string[] ExtraKeys = { "fstyle", "facade", "fcolor", "rail", "srail" };
        /// <summary>
        /// Key i of ExtraKeys fills the field at the same position, and missing or empty keys are
        /// skipped. It returns null when none of the five keys is set, so callers can tell a
        /// missing look from an empty one.
        /// </summary>
        public static MbLook FromExtra(IDictionary<string, string> x)
        {
            if (x == null) return null;
            MbLook l = new MbLook(); string v; bool any = false;
            for (int i = 0; i < ExtraKeys.Length; i++)
                if (x.TryGetValue(ExtraKeys[i], out v) && !string.IsNullOrEmpty(v))
                {
                    any = true;
                    if (i == 0) l.FStyle = v; else if (i == 1) l.Facade = v; else if (i == 2) l.FColor = v; else if (i == 3) l.Rail = v; else l.SRail = v;
                }
            return any ? l : null;
        }
        public static void ToExtra(MbLook l, IDictionary<string, string> x)
        {
            if (x == null) return;
            // A null look gives five nulls, which removes every look key from the dictionary.
            string[] v = l == null ? new string[5] : l.Vals();
            for (int i = 0; i < ExtraKeys.Length; i++)
                if (!string.IsNullOrEmpty(v[i])) x[ExtraKeys[i]] = v[i]; else x.Remove(ExtraKeys[i]);
        }
        public static string StyleOf(MbLook l, PgOpt o)
        {
            // Option Style 1 forces tancodien whatever the look holds.
            if (o != null && o.Style == 1) return "tancodien";
            string s = l == null ? null : l.FStyle;
            // Without that option, tancodien is never returned. An FStyle of tancodien falls back
            // to toigian, as a null or empty one does. For example, FStyle null gives toigian and
            // FStyle "x" gives "x".
            return string.IsNullOrEmpty(s) || s == "tancodien" ? "toigian" : s;
        }
    }
    public class MbStruct : MbMore, IMbOmitNull
    {
        public string Source, Saved; public long Rev;
        /// <summary>
        /// The lists start empty, while Piles stays null until it is assigned.
        /// </summary>
        public List<MbsLevel> Levels = new List<MbsLevel>();
        public List<MbsColumn> Columns = new List<MbsColumn>();
        public List<MbsBeam> Beams = new List<MbsBeam>();
        public List<MbsSlab> Slabs = new List<MbsSlab>();
        public List<MbsFooting> Footings = new List<MbsFooting>();
        public MbsPiles Piles;
    }
    public class MbsLevel : MbMore, IMbOmitNull { public string Code, Name; public double Z; }
    public class MbsColumn : MbMore, IMbOmitNull
    {
        public string Id, At;
        public double X, Y, Z0, Z1, B, H;
        public double Angle;
        public string From, To, Code;
    }
    public class MbsBeam : MbMore, IMbOmitNull
    {
        public string Id, Level;
        public double Z;
        /// <summary>
        /// A beam's From and To are coordinate arrays, unlike MbsColumn, where they are strings.
        /// </summary>
        public double[] From, To;
        public double B, H;
        public string Code;
    }
    public class MbsSlab : MbMore, IMbOmitNull
    {
        public string Id, Level, Code;
        public double Z; public double T;
        public List<double[]> Poly = new List<double[]>();
    }
    public class MbsFooting : MbMore, IMbOmitNull
    {
        public string Id, Kind, At;
        public double X, Y, Bottom;
        public double L, B, H;
        public double Angle;
        public double[] Centre;
        public List<double[]> Piles;
        public string Code;
    }
    public class MbsPiles : MbMore, IMbOmitNull
    {
        public double D, L;
        public int Segments;
    }
}
