/*
 * Provides helpers that turn AutoCAD entity data into result dictionaries. Post rewrites a result
 * whose "result" text is a quoted list: a leading "ERR" becomes status and message, and a leading
 * "OK" becomes joined text. X reads an entity's extended data for one application, and XS, XN and
 * XH pull strings, numbers or the first handle out of that list. Box and VisBox give boxes as
 * [minX, minY, maxX, maxY] passed through R, and In tests such a box against a window. EffName and
 * Dyn read the effective name and the dynamic properties of a block reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcWin = Autodesk.AutoCAD.Windows;

namespace TorvoLia
{
    internal static partial class AiDalmerix
    {
        // ---------------- post-hook: giải (STR k1 ...) ---------------

        private static string Unq(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A backslash escapes the next character: n gives a newline, t gives a tab and r
                // gives a space. Any other character is kept as it is, so \" gives a quote. A lone
                // backslash at the end is copied unchanged.
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 'n' ? '\n' : n == 't' ? '\t' : n == 'r' ? ' '
                        : n);
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        internal static void Post(Dictionary<string, object> r)
        {
            if (r == null) return;
            var res = AiJson.Str(r, "result");
            // Only text that starts with an opening parenthesis followed by a quote is rewritten,
            // for example ("OK" "a" "" "b").
            if (res == null || !res.StartsWith("(\"")) return;
            // Each quoted token is captured even when it contains escaped quotes. For ("OK" "a" ""
            // "b") the parts are OK, a, an empty string and b, and the result becomes "a — b"
            // because empty parts are dropped.
            var parts = Regex.Matches(res, "\"((?:\\\\.|[^\"\\\\])*)\"")
                                 .Cast<Match>().Select(m => Unq(m.Groups[1].Value))
                                 .ToList();
            if (parts.Count == 0) return;
            if (parts[0] == "ERR")
            {
                r["status"] = "ERR";
                r["message"] = parts.Count > 1 ? parts[1] : "lỗi";
                r.Remove("result");
            }
            else if (parts[0] == "OK")
                r["result"] = string.Join(" — ",
                    parts.Skip(1).Where(x => x != "").ToArray());
        }

        // ---------------- liệt kê XDATA -------------------------------
        internal static List<TypedValue> X(Entity e, string app)
        {
            using (var rb = e.GetXDataForApplication(app))
            {
                // The first item is the application name, so it is removed and callers see only
                // the payload. The method returns null when the entity has no data for app.
                return rb == null ? null
                    : rb.AsArray().Skip(1).ToList();   // bỏ cờ ứng dụng
            }
        }

        internal static List<string> XS(List<TypedValue> x)
        {
            // Only group code 1000 (string) entries are kept.
            return x == null ? new List<string>() : x
                .Where(t => t.TypeCode == 1000)
                .Select(t => Convert.ToString(t.Value, CI)).ToList();
        }

        private static List<double> XN(List<TypedValue> x)
        {
            // Codes 1040 (real), 1070 (16-bit integer) and 1071 (32-bit integer) are all turned
            // into doubles.
            return x == null ? new List<double>() : x
                .Where(t => t.TypeCode == 1040 || t.TypeCode == 1070 ||
                            t.TypeCode == 1071)
                .Select(t => Convert.ToDouble(t.Value, CI)).ToList();
        }

        private static string XH(List<TypedValue> x)
        {
            if (x == null) return null;
            var h = x.FirstOrDefault(v => v.TypeCode == 1005);
            // TypedValue is a struct, so when no 1005 handle is found FirstOrDefault returns a
            // default value whose Value is null.
            return h.Value == null ? null : Convert.ToString(h.Value, CI);
        }

        private static double[] Box(Entity e)
        {
            try
            {
                var ex = e.GeometricExtents;
                return new[] { R(ex.MinPoint.X), R(ex.MinPoint.Y),
                               R(ex.MaxPoint.X), R(ex.MaxPoint.Y) };
            }
            catch { return null; }
        }

        private static bool In(double[] b, double[] w)
        {
            // Edges that touch count as overlapping. A null window accepts every box, and a null
            // box is rejected. For example, b=[0,0,2,2] and w=[1,1,5,5] overlap.
            return w == null || (b != null && b[2] >= w[0] && b[0] <= w[2] &&
                              b[3] >= w[1] && b[1] <= w[3]);
        }

        // Tên EFFECTIVE: BR động → tên block gốc
        internal static string EffName(Transaction tr, BlockReference br)
        {
            try
            {
                // For a dynamic block the DynamicBlockTableRecord is read, so an anonymous copy
                // reports its base definition's name. If this throws, br.Name is returned instead.
                var bd = (BlockTableRecord)tr.GetObject(
                    br.IsDynamicBlock ? br.DynamicBlockTableRecord
                                      : br.BlockTableRecord,
                    OpenMode.ForRead);
                return bd.Name;
            }
            catch { return br.Name; }
        }

        private static void Dyn(BlockReference br, Dictionary<string, object> d,
            int n)
        {
            if (!br.IsDynamicBlock) return;
            var pr = new Dictionary<string, object>();
            try
            {
                using (var pc = br.DynamicBlockReferencePropertyCollection)
                    foreach (DynamicBlockReferenceProperty p in pc)
                    {
                        if (p.PropertyName == "Origin" ||
                            p.PropertyName.StartsWith("_")) continue;
                        var v = p.Value;
                        // Only the first string-valued property is stored as "state". Numeric
                        // values are rounded to one decimal, and at most n of them are kept.
                        if (v is string)
                        {
                            if (!d.ContainsKey("state")) d["state"] = v;
                        }
                        else if (pr.Count < n && (v is double || v is short ||
                                 v is int))
                            pr[p.PropertyName] =
                                Math.Round(Convert.ToDouble(v, CI), 1);
                    }
            }
            catch { }
            // If an exception stops the loop early, the values already collected are still saved.
            if (pr.Count > 0) d["params"] = pr;
        }

        // bbox VIS theo block gốc (đúng xoay)
        internal static double[] VisBox(Database db, Transaction tr,
            BlockReference br)
        {
            double a, b, c, dd;
            try
            {
                // When Furnish.Extents returns false or throws, the method falls back to the
                // reference's own extents.
                if (!Furnish.Extents(db, br.BlockTableRecord,
                        out a, out b, out c, out dd))
                    return Box(br);
            }
            catch { return Box(br); }
            double mnx = double.MaxValue, mny = double.MaxValue,
                   mxx = double.MinValue, mxy = double.MinValue;
            // All four definition corners are transformed, so the axis-aligned result covers any
            // rotation. For example, a 2×1 rectangle turned 90° gives a box 1 wide and 2 tall.
            foreach (var q in new[] { new Point3d(a, b, 0),
                new Point3d(c, b, 0), new Point3d(c, dd, 0),
                new Point3d(a, dd, 0) })
            {
                var t = q.TransformBy(br.BlockTransform);
                mnx = Math.Min(mnx, t.X); mny = Math.Min(mny, t.Y);
                mxx = Math.Max(mxx, t.X); mxy = Math.Max(mxy, t.Y);
            }
            return new[] { R(mnx), R(mny), R(mxx), R(mxy) };
        }
    }
}
