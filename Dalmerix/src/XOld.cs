/*
 * Loads a workbook package into an XOld. Read opens the zip, resolves workbook and sheet
 * relationships through Rels and Norm, and then rewrites each sheet's row XML, collects its merges
 * and copies its drawing anchors. Media reached through anchors is pooled across sheets. Any
 * failure yields null, and BaseFor and Names then query the loaded sheets by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

// Reads an existing .xlsx as a zip: per sheet the <sheetData> rows XML (shared
// strings inlined), merged ranges, drawing anchors and the embedded media.
namespace TorvoLia
{
    public class XOld
    {
        public string Styles;
        public Dictionary<string, Sheet> Sheets = new Dictionary<string, Sheet>();
        public List<byte[]> Media = new List<byte[]>();


        /// <summary>
        /// RowsXml is the inner content of sheetData, and Last is the highest row number in it, or
        /// 0 when there are no rows. Anchors hold whole drawing anchor elements as raw XML.
        /// </summary>
        public class Sheet { public string RowsXml = ""; public int Last; public List<string> Merges = new List<string>(); public List<string> Anchors = new List<string>(); }

        /// <summary>
        /// Gives two past the sheet's last row, for example 12 when Last is 10. A missing sheet or
        /// one without rows gives 0.
        /// </summary>
        public int BaseFor(string name)
        {
            Sheet s;
            if (!Sheets.TryGetValue(name, out s) || s.Last <= 0) return 0;
            return s.Last + 2;
        }

        // The set of texts found in column A of the steel statistics sheet.
        public HashSet<string> Names()
        {
            // Case-insensitive, so texts that differ only in case count once.
            var r = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Sheet s;
            if (!Sheets.TryGetValue("Thống kê thép", out s)) return r;
            // Only inline-string cells in column A match. Read turns shared-string cells into
            // inline ones, so those are included, but numeric cells are not. &amp; is decoded last
            // so "&amp;lt;" becomes "&lt;", not "<".
            foreach (Match x in Regex.Matches(s.RowsXml, "<c r=\"A\\d+\"[^>]*t=\"inlineStr\"[^>]*>\\s*<is>\\s*<t[^>]*>([^<]*)</t>"))
                r.Add(x.Groups[1].Value.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&amp;", "&").Trim());
            return r;
        }

        // Resolve a relationship target like "/xl/worksheets/sheet2.xml" or "../media/image1.png"
        // (relative to the folder containing base) into a normalised full path with no "." / "..".
        static string Norm(string baseDir, string target)
        {
            if (target.StartsWith("/")) return target.TrimStart('/');
            // With baseDir "xl/worksheets" and target "../drawings/drawing1.xml", ".." drops
            // "worksheets" and the result is "xl/drawings/drawing1.xml". An extra ".." at the top
            // is ignored.
            var parts = new List<string>(baseDir.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
            foreach (var part in target.Split('/'))
            {
                if (part == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
                else if (part != ".") parts.Add(part);
            }
            return string.Join("/", parts);
        }

        // Parse an .rels package into Id -> Target (full normalised path, e.g. "xl/worksheets/sheet2.xml").
        static Dictionary<string, string> Rels(ZipArchive z, string relPath, string baseDir)
        {
            var m = new Dictionary<string, string>();
            var e = z.GetEntry(relPath);
            // A missing .rels part gives an empty map, so later lookups fail and the caller skips
            // that link.
            if (e == null) return m;
            string xml;
            using (var r = new StreamReader(e.Open())) xml = r.ReadToEnd();
            foreach (Match r in Regex.Matches(xml, "<Relationship\\b[^>]*>"))
            {
                // Id and Target are matched separately, so attribute order does not matter. An
                // entry lacking either is skipped, and a repeated Id keeps the last Target.
                var id = Regex.Match(r.Value, "\\bId=\"([^\"]+)\"");
                var tg = Regex.Match(r.Value, "\\bTarget=\"([^\"]+)\"");
                if (id.Success && tg.Success) m[id.Groups[1].Value] = Norm(baseDir, tg.Groups[1].Value);
            }
            return m;
        }

        static string Text(ZipArchive z, string path)
        {
            var e = z.GetEntry(path);
            // Null marks a missing entry, and Read checks for it before use, except for Styles,
            // which may stay null.
            if (e == null) return null;
            using (var s = new StreamReader(e.Open())) return s.ReadToEnd();
        }

        public static XOld Read(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            // Any exception while reading, such as a corrupt zip, is caught and yields null.
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var z = new ZipArchive(fs, ZipArchiveMode.Read))
                {
                    var x = new XOld();
                    x.Styles = Text(z, "xl/styles.xml");
                    string wb = Text(z, "xl/workbook.xml");
                    if (wb == null) return null;
                    var wbr = Rels(z, "xl/_rels/workbook.xml.rels", "xl");
                    var sst = new List<string>();
                    string sstx = Text(z, "xl/sharedStrings.xml");
                    // Each shared string joins all its <t> runs and stays XML-escaped, so it can
                    // be inlined into row XML unchanged. Its position in the list is its index.
                    if (sstx != null)
                        foreach (Match si in Regex.Matches(sstx, "<si>([\\s\\S]*?)</si>"))
                            sst.Add(string.Concat(Regex.Matches(si.Groups[1].Value, "<t(?:\\s[^>]*)?>([\\s\\S]*?)</t>").Cast<Match>().Select(t => t.Groups[1].Value)));
                    // Maps a media path to its 1-based position in Media, so an image used by
                    // several anchors or sheets is stored once.
                    var mediaIx = new Dictionary<string, int>();
                    foreach (Match sd in Regex.Matches(wb, "<sheet\\b[^>]*>"))
                    {
                        var nm = Regex.Match(sd.Value, "\\bname=\"([^\"]*)\"");
                        var rid = Regex.Match(sd.Value, "\\br:id=\"([^\"]+)\"");
                        string tgt;
                        // Sheets without a name, an id or a matching relationship are skipped.
                        if (!(nm.Success && rid.Success && wbr.TryGetValue(rid.Groups[1].Value, out tgt))) continue;
                        string sheet = Text(z, tgt);
                        if (sheet == null) continue;
                        var sh = new Sheet();
                        // Lazily matches the first sheetData. A self-closing <sheetData/> does not
                        // match, which leaves RowsXml empty and Last at 0.
                        var rows = Regex.Match(sheet, "<sheetData>([\\s\\S]*?)</sheetData>");
                        if (rows.Success)
                        {
                            string rowsXml = rows.Groups[1].Value;
                            // Only shared-string cells that hold just a <v> are inlined. For
                            // example, <c r="B3" t="s"><v>4</v></c> becomes an inlineStr cell
                            // whose text is shared string 4, with its other attributes kept. An
                            // index past the table gives empty text.
                            rowsXml = Regex.Replace(rowsXml, "<c ([^>]*?)\\bt=\"s\"([^>]*)>\\s*<v>(\\d+)</v>\\s*</c>",
                                m => { int idx = int.Parse(m.Groups[3].Value); return "<c " + m.Groups[1].Value + "t=\"inlineStr\"" + m.Groups[2].Value
                                    + "><is><t xml:space=\"preserve\">" + (idx < sst.Count ? sst[idx] : "") + "</t></is></c>"; });
                            // Prefixed attributes on row and c tags are dropped, because their
                            // prefixes would be unbound once the fragment is taken out of its root
                            // element.
                            rowsXml = Regex.Replace(rowsXml, "<(row|c)\\b[^>]*>",
                                m2 => Regex.Replace(m2.Value, "\\s[A-Za-z0-9]+:[A-Za-z0-9]+=\"[^\"]*\"", ""));
                            sh.RowsXml = rowsXml;
                            // Last is the largest r among rows, and rows without r are not
                            // counted.
                            foreach (Match r in Regex.Matches(rowsXml, "<row [^>]*\\br=\"(\\d+)\"")) sh.Last = Math.Max(sh.Last, int.Parse(r.Groups[1].Value));
                        }
                        foreach (Match m in Regex.Matches(sheet, "<mergeCell ref=\"([^\"]+)\"")) sh.Merges.Add(m.Groups[1].Value);
                        // For "xl/worksheets/sheet2.xml" the rels path is
                        // "xl/worksheets/_rels/sheet2.xml.rels", and its targets resolve relative
                        // to "xl/worksheets".
                        string shDir = tgt.Substring(0, tgt.LastIndexOf('/'));
                        var srel = Rels(z, shDir + "/_rels/" + tgt.Substring(tgt.LastIndexOf('/') + 1) + ".rels", shDir);
                        // Only the first drawing reference is followed.
                        var dm = Regex.Match(sheet, "<drawing r:id=\"([^\"]+)\"");
                        string dr;
                        if (dm.Success && srel.TryGetValue(dm.Groups[1].Value, out dr))
                        {
                            string drw = Text(z, dr);
                            if (drw != null)
                            {
                                string drDir = dr.Substring(0, dr.LastIndexOf('/'));
                                var drel = Rels(z, drDir + "/_rels/" + dr.Substring(dr.LastIndexOf('/') + 1) + ".rels", drDir);
                                // The backreference makes each anchor end at the closing tag of
                                // its own kind.
                                foreach (Match an in Regex.Matches(drw, "<xdr:(oneCellAnchor|twoCellAnchor|absoluteAnchor)\\b[\\s\\S]*?</xdr:\\1>"))
                                    sh.Anchors.Add(Regex.Replace(an.Value, "r:embed=\"([^\"]+)\"",
                                        em => {
                                            string mt;
                                            if (!drel.TryGetValue(em.Groups[1].Value, out mt)) return em.Value;
                                            int n;
                                            if (!mediaIx.TryGetValue(mt, out n))
                                            {
                                                var me = z.GetEntry(mt);
                                                if (me == null) return em.Value;
                                                using (var ms = new MemoryStream()) { using (var mss = me.Open()) mss.CopyTo(ms); x.Media.Add(ms.ToArray()); }
                                                n = x.Media.Count; mediaIx[mt] = n;
                                            }
                                            return "r:embed=\"rIdImg" + n + "\"";
                                        }));
                            }
                        }
                        // Only &amp; is decoded in the name, and a later sheet with the same name
                        // replaces the earlier one.
                        x.Sheets[nm.Groups[1].Value.Replace("&amp;", "&")] = sh;
                    }
                    // A workbook with no readable sheet gives null, the same as a read failure.
                    return x.Sheets.Count > 0 ? x : null;
                }
            }
            catch { return null; }
        }
    }
}
