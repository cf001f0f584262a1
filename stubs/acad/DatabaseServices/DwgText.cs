// Part of the plain stand-in for AutoCAD's API: SaveAs / ReadDwgFile in a plain text format of the stand-in's own.
//
// The format (UTF-8 text, one item per line; it is not DWG, and real DWG files cannot be read):
//   TORVOLIA-STANDIN-DRAWING 1
//   HANDSEED <next handle, hex>
//   HEADER { <header variable> <value> ... }
//   OBJECT <handle, hex> <.NET type name> { <field> <value> ... }      (one line per object not erased)
//   END
// A value is: ~ (null) | "text" (with \" \\ \n \r \t \uXXXX escapes) | a number | True | False | #<hex handle>
// (an ObjectId, #0 for none) | @<hex handle> (a drawing object) | [ value ... ] (array or list) |
// { field value ... } (struct or object); "(type name) value" where the value's type is not the field's type.
// The fields are the objects' own instance fields (see DBObject.cs), so any object type saves and reads back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed partial class Database
    {
        const string Magic = "TORVOLIA-STANDIN-DRAWING 1";

        public void SaveAs(string fileName, DwgVersion version)
        {
            File.WriteAllText(fileName, ToText(), new UTF8Encoding(false));
            filename = fileName;
        }

        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            if (!File.Exists(fileName)) throw new FileNotFoundException("eFileNotFound: " + fileName, fileName);
            string text = File.ReadAllText(fileName, Encoding.UTF8);
            if (!text.StartsWith(Magic, StringComparison.Ordinal))
                throw new InvalidDataException("eBadDwgHeader: " + fileName + " is not a drawing saved by the AutoCAD stand-in");
            ReadText(text);
            filename = fileName;
        }

        internal string ToText()
        {
            var sb = new StringBuilder();
            sb.Append(Magic).Append('\n');
            sb.Append("HANDSEED ").Append(handseed.ToString("X")).Append('\n');
            sb.Append("HEADER "); ObjState.Write(sb, H, typeof(DbHeader), this); sb.Append('\n');
            foreach (var o in Objects())
            {
                if (o.IsEffectivelyErased) continue;
                sb.Append("OBJECT ").Append(o.Handle.ToString()).Append(' ').Append(o.GetType().FullName).Append(' ');
                ObjState.WriteObject(sb, o, this);
                sb.Append('\n');
            }
            sb.Append("END\n");
            return sb.ToString();
        }

        /// <summary>Replaces this drawing's content with the drawing in text (made by ToText).</summary>
        internal void ReadText(string text)
        {
            stubs.Clear(); H = new DbHeader(); handseed = 1;
            var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
            var objs = new List<KeyValuePair<DBObject, string>>();
            string header = null; long seed = 1;
            foreach (var l in lines)
            {
                if (l.StartsWith("HANDSEED ")) seed = Convert.ToInt64(l.Substring(9).Trim(), 16);
                else if (l.StartsWith("HEADER ")) header = l.Substring(7);
                else if (l.StartsWith("OBJECT "))
                {
                    int a = l.IndexOf(' ', 7), b = l.IndexOf(' ', a + 1);
                    long h = Convert.ToInt64(l.Substring(7, a - 7), 16);
                    var t = ObjState.FindType(l.Substring(a + 1, b - a - 1));
                    var o = (DBObject)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);
                    var s = IdOf(h).S; s.Obj = o; s.Type = t; o.stub = s;
                    objs.Add(new KeyValuePair<DBObject, string>(o, l.Substring(b + 1)));
                }
            }
            foreach (var kv in objs) new ObjState.Reader(kv.Value, this).Fields(kv.Key, kv.Key.GetType());
            if (header != null) H = (DbHeader)new ObjState.Reader(header, this).Value(typeof(DbHeader));
            handseed = Math.Max(handseed, seed);
        }
    }
}
