/*
 * Callers build rows of XC cells with V, Fm, Fill and Row, group them into XSheet objects and pass
 * them to Save. Save pairs each sheet with the old sheet of the same name, numbers every picture's
 * media, then writes the zip parts one after another. Sheet renders one worksheet and calls Cell
 * for each cell. Anchor turns each XPic into a drawing anchor that points at the media number Save
 * gave it, so numbering must finish before any anchor is built. The media list is shared by all
 * sheets, and Esc escapes every name, formula and text put into the XML.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

// Writes an .xlsx as a zip of SpreadsheetML parts: inline strings, formulas with their cached
// values, a fixed style table, merged ranges, column widths, row heights, frozen top rows and
// PNG pictures. With an XOld (read from the same file) its rows, merges, pictures and styles are
// kept and the new rows follow them (XSheet.Base).
namespace TorvoLia
{
    /// <summary>
    /// Static helpers only; apart from the readonly Styles table, nothing is kept between calls.
    /// </summary>
    public static class Xlsx
    {
        // Cell styles by index (cellXfs): 0 plain, 1 text, 2 header, 3 0.000, 4 0.00, 5 whole number,
        // 6 title, 7 group, 8 group 0.000, 9 note, 10 centred text, 11 group 0.00, 12 code,
        // 13 subtitle, 14 group centred, 15 bold centred.
        static readonly string Styles = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n"
            + "<styleSheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\">"
            + "<numFmts count=\"3\"><numFmt numFmtId=\"164\" formatCode=\"#,##0.000\"/><numFmt numFmtId=\"165\" formatCode=\"#,##0.00\"/><numFmt numFmtId=\"166\" formatCode=\"0\"/></numFmts>"
            + "<fonts count=\"6\"><font><sz val=\"11\"/><name val=\"Times New Roman\"/></font>"
            + "<font><b/><sz val=\"11\"/><name val=\"Times New Roman\"/></font>"
            + "<font><b/><sz val=\"14\"/><name val=\"Times New Roman\"/></font>"
            + "<font><i/><sz val=\"11\"/><name val=\"Times New Roman\"/></font>"
            + "<font><sz val=\"9\"/><color rgb=\"FF7F7F7F\"/><name val=\"Times New Roman\"/></font>"
            + "<font><i/><sz val=\"10\"/><name val=\"Times New Roman\"/></font></fonts>"
            + "<fills count=\"4\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill>"
            + "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFD9E1F2\"/><bgColor indexed=\"64\"/></patternFill></fill>"
            + "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFF2F2F2\"/><bgColor indexed=\"64\"/></patternFill></fill></fills>"
            + "<borders count=\"2\"><border><left/><right/><top/><bottom/><diagonal/></border>"
            + "<border><left style=\"thin\"><color auto=\"1\"/></left><right style=\"thin\"><color auto=\"1\"/></right><top style=\"thin\"><color auto=\"1\"/></top><bottom style=\"thin\"><color auto=\"1\"/></bottom><diagonal/></border></borders>"
            + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>"
            + "<cellXfs count=\"16\">"
            + "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>"
            + Xf(0, 0, 0, 1, "left", true)
            + Xf(0, 1, 2, 1, "center", true)
            + Xf(164, 0, 0, 1, null, false)
            + Xf(165, 0, 0, 1, null, false)
            + Xf(166, 0, 0, 1, "center", false)
            + Xf(0, 2, 0, 0, "center", false)
            + Xf(0, 1, 3, 1, "left", false)
            + Xf(164, 1, 3, 1, null, false)
            + Xf(0, 3, 0, 0, "left", false)
            + Xf(0, 0, 0, 1, "center", true)
            + Xf(165, 1, 3, 1, null, false)
            + Xf(0, 4, 0, 1, "center", false)
            + Xf(0, 5, 0, 0, "center", false)
            + Xf(0, 1, 3, 1, "center", false)
            + Xf(0, 1, 0, 1, "center", true)
            + "</cellXfs><cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles></styleSheet>";

        /// <summary>
        /// Builds one cellXfs entry, and the apply flags are set only for nonzero ids. For example,
        /// Xf(164, 0, 0, 1, null, false) sets applyNumberFormat and applyBorder, leaves out the
        /// horizontal alignment and keeps vertical centring. The position in the Styles list is the
        /// style index, and the first hand-written xf is index 0.
        /// </summary>
        static string Xf(int fmt, int font, int fill, int border, string ha, bool wrap)
        {
            return "<xf numFmtId=\"" + fmt + "\" fontId=\"" + font + "\" fillId=\"" + fill + "\" borderId=\"" + border + "\" xfId=\"0\""
                + (fmt > 0 ? " applyNumberFormat=\"1\"" : "") + (font > 0 ? " applyFont=\"1\"" : "") + (fill > 0 ? " applyFill=\"1\"" : "")
                + (border > 0 ? " applyBorder=\"1\"" : "") + " applyAlignment=\"1\"><alignment"
                + (ha != null ? " horizontal=\"" + ha + "\"" : "") + " vertical=\"center\"" + (wrap ? " wrapText=\"1\"" : "") + "/></xf>";
        }

        /// <summary>
        /// Default style 1 gives a bordered, left-aligned, wrapped text cell.
        /// </summary>
        public static XC V(object v, int s = 1) { return new XC { V = v, S = s }; }
        /// <summary>
        /// A formula cell whose v is written as the cached result until the sheet recalculates.
        /// </summary>
        public static XC Fm(string f, double v, int s) { return new XC { F = f, V = v, S = s }; }
        /// <summary>
        /// Gives n empty cells of style s; a negative n gives none.
        /// </summary>
        public static XC[] Fill(int n, int s) { return Enumerable.Range(0, Math.Max(0, n)).Select(i => new XC { S = s }).ToArray(); }
        // Joins cells and cell arrays into one row; any other value becomes a text cell.
        public static XC[] Row(params object[] parts)
        {
            // Row("A", Fill(2, 3), V(5, 5)) gives four cells. A null part is not an XC, so it
            // becomes V(null), which Cell writes as an empty styled cell.
            var r = new List<XC>();
            foreach (var p in parts)
            {
                if (p is XC) r.Add((XC)p);
                else if (p is IEnumerable<XC>) r.AddRange((IEnumerable<XC>)p);
                else r.Add(V(p));
            }
            return r.ToArray();
        }

        /// <summary>
        /// Writes a new workbook with no old content kept.
        /// </summary>
        public static void Save(string path, XSheet[] sheets) { Save(path, null, sheets); }

        /// <summary>
        /// Each new sheet is paired with the old sheet of the same name (or null).
        /// </summary>
        public static void Save(string path, XOld old, params XSheet[] sheets)
        {
            // Old sheets that get no new rows are kept after the new ones.
            var all = sheets.Select(s => Tuple.Create(s, Old(old, s.Name))).ToList();
            // An unmatched old sheet gets an empty XSheet, so only its old rows, merges and
            // pictures are written.
            if (old != null)
                foreach (var kv in old.Sheets)
                    if (!sheets.Any(s => s.Name == kv.Key)) all.Add(Tuple.Create(new XSheet { Name = kv.Key }, kv.Value));
            // Media 1..n are the old pictures (their anchors name rIdImg<n>), then the new ones,
            // one per picture key.
            var media = old != null ? new List<byte[]>(old.Media) : new List<byte[]>();
            // Pictures with the same key share one media entry, while a null key always adds a new
            // one. For example, with 2 old media, pictures keyed "a", "a" and null get media 3, 3
            // and 4.
            var byKey = new Dictionary<string, int>();
            foreach (var s in sheets)
                foreach (var p in s.Pics)
                {
                    int n;
                    if (p.Key == null || !byKey.TryGetValue(p.Key, out n)) { media.Add(p.Png); n = media.Count; if (p.Key != null) byKey[p.Key] = n; }
                    // Anchor reads this number later for rIdImg and the shape id.
                    p.Media = n;
                }
            // The archive is opened with leaveOpen true, so ms stays readable after z is disposed.
            // Disposing z finishes the zip before ToArray reads it.
            using (var ms = new MemoryStream())
            {
                using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    var ct = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                        + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                        + "<Default Extension=\"png\" ContentType=\"image/png\"/><Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/>"
                        + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>"
                        + "<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>");
                    var wb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets>");
                    var wr = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
                    // Sheet i gets sheetId i, workbook relationship rId i and part
                    // worksheets/sheet i.xml, so these numbers must stay in step.
                    for (int i = 1; i <= all.Count; i++)
                    {
                        var s = all[i - 1].Item1; var o = all[i - 1].Item2;
                        wb.Append("<sheet name=\"" + Esc(s.Name) + "\" sheetId=\"" + i + "\" r:id=\"rId" + i + "\"/>");
                        wr.Append("<Relationship Id=\"rId" + i + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet" + i + ".xml\"/>");
                        ct.Append("<Override PartName=\"/xl/worksheets/sheet" + i + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>");
                        // Old anchors come first, then the new pictures' anchors.
                        var anchors = new List<string>();
                        if (o != null) anchors.AddRange(o.Anchors);
                        anchors.AddRange(s.Pics.Select(Anchor));
                        // The drawing flag makes Sheet add a drawing reference rId1, which matches
                        // the single relationship in this sheet's rels part.
                        Put(z, "xl/worksheets/sheet" + i + ".xml", Sheet(s, o, anchors.Count > 0));
                        // A sheet without pictures gets no rels or drawing parts.
                        if (anchors.Count == 0) continue;
                        Put(z, "xl/worksheets/_rels/sheet" + i + ".xml.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                            + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/drawing\" Target=\"../drawings/drawing" + i + ".xml\"/></Relationships>");
                        Put(z, "xl/drawings/drawing" + i + ".xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">"
                            + string.Concat(anchors) + "</xdr:wsDr>");
                        var dr = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
                        // Every drawing's rels lists all media, so an anchor on any sheet can name
                        // any rIdImg number.
                        for (int m = 1; m <= media.Count; m++)
                            dr.Append("<Relationship Id=\"rIdImg" + m + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"../media/image" + m + "." + Ext(media[m - 1]) + "\"/>");
                        Put(z, "xl/drawings/_rels/drawing" + i + ".xml.rels", dr.Append("</Relationships>").ToString());
                        ct.Append("<Override PartName=\"/xl/drawings/drawing" + i + ".xml\" ContentType=\"application/vnd.openxmlformats-officedocument.drawing+xml\"/>");
                    }
                    // Each image is stored once, after all sheets, under the extension that Ext
                    // detects.
                    for (int m = 1; m <= media.Count; m++)
                        using (var st = z.CreateEntry("xl/media/image" + m + "." + Ext(media[m - 1])).Open()) st.Write(media[m - 1], 0, media[m - 1].Length);
                    // The styles relationship takes the first id after the sheets, which is
                    // rId(n+1) for n sheets.
                    wr.Append("<Relationship Id=\"rId" + (all.Count + 1) + "\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/></Relationships>");
                    Put(z, "xl/workbook.xml", wb.Append("</sheets></workbook>").ToString());
                    Put(z, "xl/_rels/workbook.xml.rels", wr.ToString());
                    // The old file's style table is used when it has one; otherwise the fixed
                    // Styles table is used.
                    Put(z, "xl/styles.xml", old != null && !string.IsNullOrEmpty(old.Styles) ? old.Styles : Styles);
                    Put(z, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                        + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                    // Written last because ct gathers the per-sheet and per-drawing overrides in
                    // the loop.
                    Put(z, "[Content_Types].xml", ct.Append("</Types>").ToString());
                }
                // Built in memory first, so a failure leaves the old file as it was.
                File.WriteAllBytes(path, ms.ToArray());
            }
        }

        /// <summary>
        /// Returns null when there is no old workbook or no old sheet with that name.
        /// </summary>
        static XOld.Sheet Old(XOld old, string name)
        {
            XOld.Sheet s;
            return old != null && old.Sheets.TryGetValue(name, out s) ? s : null;
        }

        /// <summary>
        /// The elements are appended in the order SpreadsheetML requires: sheetViews,
        /// sheetFormatPr, cols, sheetData, mergeCells, pageMargins, drawing.
        /// </summary>
        static string Sheet(XSheet s, XOld.Sheet o, bool drawing)
        {
            var b = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">");
            b.Append("<sheetViews><sheetView workbookViewId=\"0\">");
            // For example, Freeze 2 splits below row 2 and scrolls from A3.
            if (s.Freeze > 0) b.Append("<pane ySplit=\"" + s.Freeze + "\" topLeftCell=\"A" + (s.Freeze + 1) + "\" activePane=\"bottomLeft\" state=\"frozen\"/>");
            b.Append("</sheetView></sheetViews><sheetFormatPr defaultRowHeight=\"15\"/>");
            if (s.Cols != null && s.Cols.Length > 0)
            {
                b.Append("<cols>");
                // One col element per column, numbered from 1.
                for (int c = 0; c < s.Cols.Length; c++)
                    b.Append("<col min=\"" + (c + 1) + "\" max=\"" + (c + 1) + "\" width=\"" + Num(s.Cols[c]) + "\" customWidth=\"1\"/>");
                b.Append("</cols>");
            }
            b.Append("<sheetData>");
            // The old rows' XML is copied unchanged before the new rows.
            if (o != null) b.Append(o.RowsXml);
            for (int i = 0; i < s.Rows.Count; i++)
            {
                // New rows are numbered from Base + 1, so a Base of 10 puts the first row at 11.
                // Base must lie past the old rows.
                int r = s.Base + i + 1;
                double ht;
                // RowHt is keyed by the sheet's row number, not by the index into Rows.
                b.Append("<row r=\"" + r + "\"" + (s.RowHt.TryGetValue(r, out ht) ? " ht=\"" + Num(ht) + "\" customHeight=\"1\"" : "") + ">");
                // The cell reference is the name Views.ColName gives for c plus the row number. A
                // null cell writes nothing, which leaves a gap.
                for (int c = 0; c < s.Rows[i].Count; c++) b.Append(Cell(s.Rows[i][c], Views.ColName(c) + r, s.Name));
                b.Append("</row>");
            }
            b.Append("</sheetData>");
            // Old merged ranges come first, then the new ones.
            var merges = (o != null ? o.Merges : new List<string>()).Concat(s.Merges).ToList();
            if (merges.Count > 0) b.Append("<mergeCells count=\"" + merges.Count + "\">" + string.Concat(merges.Select(m => "<mergeCell ref=\"" + m + "\"/>")) + "</mergeCells>");
            b.Append("<pageMargins left=\"0.6\" right=\"0.4\" top=\"0.6\" bottom=\"0.6\" header=\"0.3\" footer=\"0.3\"/>");
            if (drawing) b.Append("<drawing r:id=\"rId1\"/>");
            return b.Append("</worksheet>").ToString();
        }

        static string Cell(XC c, string at, string title)
        {
            if (c == null) return "";
            // Style 0 omits the s attribute.
            string head = "<c r=\"" + at + "\"" + (c.S > 0 ? " s=\"" + c.S + "\"" : "");
            object v = c.V;
            // A title cell (style 6) left empty by the caller shows the sheet name in capitals.
            if (c.S == 6 && c.F == null && "".Equals(v)) v = (title ?? "").ToUpper(CultureInfo.CurrentCulture);
            if (c.F != null)
            {
                // A null cached value counts as 0. A NaN or infinite result writes only the
                // formula.
                double d = Convert.ToDouble(v ?? 0, CultureInfo.InvariantCulture);
                return head + "><f>" + Esc(c.F) + "</f>" + (IsNum(d) ? "<v>" + Num(d) + "</v>" : "") + "</c>";
            }
            if (v == null) return head + "/>";
            // Any numeric type is written as a double. NaN or infinity gives an empty styled cell.
            if (v is double || v is float || v is int || v is long || v is short || v is decimal || v is byte)
            {
                double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                return IsNum(d) ? head + "><v>" + Num(d) + "</v></c>" : head + "/>";
            }
            // Booleans are written as 1 or 0 with type b.
            if (v is bool) return head + " t=\"b\"><v>" + ((bool)v ? 1 : 0) + "</v></c>";
            // Anything else becomes an inline string in the invariant culture, with spaces kept.
            return head + " t=\"inlineStr\"><is><t xml:space=\"preserve\">" + Esc(Convert.ToString(v, CultureInfo.InvariantCulture)) + "</t></is></c>";
        }

        // One picture centred in its cell (Row and Col 0-based), sizes in pixels → EMU.
        static string Anchor(XPic p)
        {
            // 9525 EMU per pixel. The picture is offset by half the spare room in the cell: CellW
            // 100 and W 60 give dx = 20 × 9525 = 190500. A picture larger than its cell starts at
            // the cell corner.
            const long E = 9525;
            long dx = Math.Max(0, (p.CellW - p.W) / 2) * E, dy = Math.Max(0, (p.CellH - p.H) / 2) * E;
            return "<xdr:oneCellAnchor><xdr:from><xdr:col>" + p.Col + "</xdr:col><xdr:colOff>" + dx + "</xdr:colOff><xdr:row>" + p.Row + "</xdr:row><xdr:rowOff>" + dy + "</xdr:rowOff></xdr:from>"
                + "<xdr:ext cx=\"" + p.W * E + "\" cy=\"" + p.H * E + "\"/><xdr:pic><xdr:nvPicPr><xdr:cNvPr id=\"" + (p.Media + 1) + "\" name=\"" + Esc(p.Key ?? ("image" + p.Media)) + "\"/><xdr:cNvPicPr/></xdr:nvPicPr>"
                + "<xdr:blipFill><a:blip r:embed=\"rIdImg" + p.Media + "\"/><a:stretch><a:fillRect/></a:stretch></xdr:blipFill>"
                + "<xdr:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"" + p.W * E + "\" cy=\"" + p.H * E + "\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></xdr:spPr></xdr:pic><xdr:clientData/></xdr:oneCellAnchor>";
        }

        /// <summary>
        /// The UTF-8 encoder is created without a byte order mark.
        /// </summary>
        static void Put(ZipArchive z, string name, string text)
        {
            using (var w = new StreamWriter(z.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(text);
        }
        /// <summary>
        /// A leading FF D8 marks JPEG data; anything else is stored as PNG.
        /// </summary>
        static string Ext(byte[] b) { return b != null && b.Length > 2 && b[0] == 0xFF && b[1] == 0xD8 ? "jpeg" : "png"; }
        static bool IsNum(double d) { return !double.IsNaN(d) && !double.IsInfinity(d); }
        /// <summary>
        /// The round-trip format in the invariant culture keeps full precision with a dot decimal.
        /// </summary>
        static string Num(double d) { return d.ToString("R", CultureInfo.InvariantCulture); }
        /// <summary>
        /// A null string gives an empty result.
        /// </summary>
        internal static string Esc(string s)
        {
            var b = new StringBuilder();
            foreach (char ch in s ?? "")
            {
                // Carriage returns are kept along with tab and newline.
                if (ch == '&') b.Append("&amp;"); else if (ch == '<') b.Append("&lt;"); else if (ch == '>') b.Append("&gt;");
                else if (ch == '"') b.Append("&quot;");
                // Control characters other than tab and newline are not allowed in XML 1.0.
                else if (ch < 0x20 && ch != '\t' && ch != '\n' && ch != '\r') continue;
                else b.Append(ch);
            }
            return b.ToString();
        }
    }
}
