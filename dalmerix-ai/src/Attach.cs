/*
 * Turns files a user attaches, or a path the agent asks for, into content parts for a model
 * conversation. Read is the hub: Kind picks a branch by extension, then images are resized or
 * re-encoded, PDFs are passed as raw bytes, and Excel, Word, DXF and plain text are flattened to
 * text with offset-based paging. ForMessage wraps each part as a base64 or text block for a chat
 * turn. ForTool builds the file_read tool result from the same parts in a flatter image shape and
 * without PDF bytes. Save and Prune manage the uploads folder that attached files are copied into.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace TorvoLia
{
    /// <summary>Đọc tệp đính kèm cho tác nhân — ảnh, PDF, Excel (.xlsx), Word (.docx), DXF và văn bản.</summary>
    internal static class Attach
    {
        /// <summary>Trần ký tự của một lần trả tệp; phần còn lại đọc tiếp theo offset.</summary>
        internal const int MaxText = 60000;
        /// <summary>Cạnh dài tối đa của ảnh gửi mô hình.</summary>
        private const int MaxEdge = 1568;
        /// <summary>Dung lượng tối đa của một ảnh sau nén (base64 phình khoảng 4/3).</summary>
        private const long MaxImageBytes = 3700000;
        /// <summary>Dung lượng tối đa của PDF gửi kèm.</summary>
        private const long MaxPdfBytes = 31457280;
        /// <summary>Dung lượng tối đa của một tệp đọc được.</summary>
        private const long MaxFileBytes = 209715200;

        /// <summary>
        /// Computed on each access from Bridges.Dir, so it follows whatever that value is at call
        /// time.
        /// </summary>
        internal static string UploadDir
        {
            get { return Path.Combine(Bridges.Dir, "uploads"); }
        }

        /// <summary>Lưu tệp đính kèm của khung chat vào thư mục uploads, mỗi tệp một thư mục con có dấu thời gian và guid ngắn tránh đè; thư mục cũ hơn 3 ngày được dọn. Tên file giữ nguyên, ký tự không hợp lệ thay bằng '_'.</summary>
        internal static string Save(string name, byte[] data)
        {
            // Cleanup runs on every save, so the folder only grows by recent uploads.
            Prune();
            // Strips any directory part with GetFileName, then replaces each invalid file-name
            // character with '_'. A null name becomes "", which falls through to the default
            // below.
            var baseName = new string((Path.GetFileName(name ?? "") ?? "")
                .Select(c => Array.Exists(Path.GetInvalidFileNameChars(), x => x == c) ? '_' : c).ToArray()).Trim();
            // An empty, "." or ".." name would point at the folder itself or its parent, so it is
            // replaced with a fixed name.
            if (baseName == "" || baseName == "." || baseName == "..") baseName = "tep";
            // The timestamp plus the first 6 hex digits of a new GUID gives each upload its own
            // folder, so two files with the same name saved in the same second do not overwrite
            // each other.
            var dir = Path.Combine(UploadDir, DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(dir);
            var p = Path.Combine(dir, baseName);
            File.WriteAllBytes(p, data);
            return p;
        }

        /// <summary>
        /// Deletes upload subfolders whose creation time is more than 3 days old. Failures are
        /// swallowed per folder and overall, so a locked folder never makes Save fail.
        /// </summary>
        private static void Prune()
        {
            try
            {
                if (!Directory.Exists(UploadDir)) return;
                foreach (var d in Directory.GetDirectories(UploadDir))
                    if ((DateTime.Now - Directory.GetCreationTime(d)).TotalDays > 3)
                        try { Directory.Delete(d, true); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Extensions routed to LoadImage. Only some of them are also allowed through as raw bytes
        /// there.
        /// </summary>
        private static readonly string[] ImgExt = { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp", ".tif", ".tiff" };
        /// <summary>Đuôi tệp chữ được trả nguyên văn.</summary>
        private static readonly string[] TextExt = { ".csv", ".tsv", ".txt", ".json", ".xml", ".lsp", ".rb", ".md", ".scr", ".html", ".htm", ".ini", ".log", ".py", ".cs", ".js", ".mbtd", ".svg", ".dcl", ".sql", ".yaml", ".yml", ".kml" };

        /// <summary>Loại tệp theo đuôi: image, pdf, excel, word, dxf, text, dwg, skp, other.</summary>
        internal static string Kind(string path)
        {
            // Lowercasing makes ".PNG" and ".png" equivalent. A path without an extension gives ""
            // and ends as "other".
            var ext = Path.GetExtension(path).ToLowerInvariant();
            if (ImgExt.Contains(ext)) return "image";
            if (ext == ".pdf") return "pdf";
            // .xlsm is read the same way as .xlsx. Older .xls files are not in this list and fall
            // to "other".
            if (ext == ".xlsx" || ext == ".xlsm") return "excel";
            if (ext == ".docx") return "word";
            if (ext == ".dxf") return "dxf";
            if (TextExt.Contains(ext)) return "text";
            if (ext == ".dwg") return "dwg";
            if (ext == ".skp") return "skp";
            return "other";
        }

        /// <summary>Tên loại tệp gửi cho người và cho tác nhân.</summary>
        private static string KindName(string k)
        {
            switch (k)
            {
                case "image": return "ảnh";
                case "pdf": return "PDF";
                case "excel": return "Excel";
                case "word": return "Word";
                case "dxf": return "DXF";
                case "text": return "văn bản";
                case "dwg": return "bản vẽ DWG";
                case "skp": return "mô hình SketchUp";
                default: return "tệp";
            }
        }

        /// <summary>
        /// Below 1 MiB the size is shown in whole KB with a floor of 1, so 500 bytes reads "1 KB".
        /// Above that it is shown in MB with one decimal, so 1536000 bytes gives 1.46 and reads
        /// "1.5 MB".
        /// </summary>
        private static string Size(long n)
        {
            return n < 1048576 ? Math.Max(1, n / 1024) + " KB" : (n / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }

        /// <summary>Đọc một tệp thành các mảnh: chữ trước, rồi ảnh (như nhận ảnh dán vào chat) để mô hình thấy cả chữ lẫn hình. PDF gửi nguyên tệp (document — Claude đọc cả trang vẽ). <paramref name="offset"/> bỏ phần đầu của phần chữ cho lần đọc tiếp.</summary>
        internal static List<Part> Read(string path, int no, int offset, string sheet, out string summary)
        {
            // Builds an ordered list of parts, a header line first and then content. The size cap
            // is checked before any content is loaded.
            var parts = new List<Part>();
            if (!File.Exists(path)) throw new FileNotFoundException("không thấy tệp " + path);
            var fi = new FileInfo(path);
            if (fi.Length > MaxFileBytes) throw new IOException("tệp quá lớn (" + Size(fi.Length) + " > 200 MB)");
            var kind = Kind(path);
            var name = Path.GetFileName(path);
            // A positive no gives the "attachment N" label used by ForMessage, while 0 (from
            // ForTool) gives the plain file label.
            var head = (no > 0 ? "[Tệp đính kèm " + no + ": " : "[Tệp: ") + name + " — " + KindName(kind) + ", " + Size(fi.Length) + "] đường dẫn: " + path;
            summary = name + " (" + KindName(kind) + ", " + Size(fi.Length) + ")";
            switch (kind)
            {
                case "image":
                    {
                        string mime;
                        var data = LoadImage(path, out mime);
                        parts.Add(new Part { Text = head });
                        // A null result means LoadImage could neither decode nor pass through the
                        // bytes, so a text note takes the image's place.
                        if (data != null) parts.Add(new Part { Data = data, Mime = mime });
                        else parts.Add(new Part { Text = "(Không đọc được ảnh này — định dạng chưa hỗ trợ.)" });
                        break;
                    }
                case "pdf":
                    parts.Add(new Part { Text = head });
                    // PDFs up to 30 MB are sent whole as bytes with Pdf set. Larger ones get only
                    // a note asking the user to split them.
                    if (fi.Length <= MaxPdfBytes) parts.Add(new Part { Data = File.ReadAllBytes(path), Mime = "application/pdf", Pdf = true });
                    else parts.Add(new Part { Text = "(PDF quá lớn để gửi kèm — > 30 MB. Tách bớt trang rồi gửi lại.)" });
                    break;
                case "excel":
                case "word":
                case "dxf":
                case "text":
                    {
                        string txt, extra;
                        if (kind == "excel") txt = Excel(path, sheet, out extra);
                        else if (kind == "word") { txt = Docx(path); extra = ""; }
                        else if (kind == "dxf") txt = Dxf(path, out extra);
                        else { txt = ReadText(path); extra = ""; }
                        // The extractor's extra summary (sheet counts, DXF units) is added to the
                        // summary the caller reports.
                        if (extra != "") summary = summary + " — " + extra;
                        // total is the full extracted length before paging, and it is used to
                        // report how much remains.
                        var total = txt.Length;
                        // offset skips already-read characters. An offset at or past the end
                        // leaves an empty body rather than throwing.
                        if (offset > 0) txt = offset < txt.Length ? txt.Substring(offset) : "";
                        string more = "";
                        if (txt.Length > MaxText)
                        {
                            txt = txt.Substring(0, MaxText);
                            // Example: total 150000, offset 60000. The remainder is 90000
                            // characters, cut to 60000, and the note reports 150000-60000-60000 =
                            // 30000 left with next offset 120000.
                            more = "\n…(còn " + (total - offset - MaxText) + " ký tự — đọc tiếp bằng công cụ file_read với offset = " + (offset + MaxText) + ")";
                        }
                        parts.Add(new Part { Text = head + (extra != "" ? " — " + extra : "") + "\n" + txt + more });
                        break;
                    }
                case "dwg":
                    // DWG and SketchUp are not parsed here. The text instead gives the agent a
                    // ready command with the path written with forward slashes.
                    parts.Add(new Part { Text = head + "\n(Chưa đọc trực tiếp được nội dung DWG. Trong AutoCAD: chèn làm block bằng acad_run_lisp, vd. (command \"_.-INSERT\" \"" + path.Replace("\\", "/") + "\" '(0 0 0) 1 1 0) rồi đọc / phá block bằng acad_entities; hỏi người dùng điểm đặt nếu cần.)" });
                    break;
                case "skp":
                    parts.Add(new Part { Text = head + "\n(Trong SketchUp: chèn bằng su_run_ruby, vd. model.import(\"" + path.Replace("\\", "/") + "\") hoặc definitions.load.)" });
                    break;
                default:
                    parts.Add(new Part { Text = head + "\n(Định dạng chưa đọc được trực tiếp — có thể đọc bằng LISP / Ruby nếu là tệp chữ.)" });
                    break;
            }
            return parts;
        }

        /// <summary>Gói tệp thành content blocks của một lượt hội thoại (text + image theo dạng OpenAI/Anthropic) — một tệp lỗi đọc thì vẫn gửi dòng chữ báo lỗi để tác nhân biết và nói lại.</summary>
        internal static List<object> ForMessage(IList<string> paths, Action<string> note)
        {
            // Produces one flat list of content blocks covering all paths in order, so several
            // attachments go out in a single turn.
            var blocks = new List<object>();
            var id = 0;
            foreach (var path in paths)
            {
                // The counter is advanced before the try, so attachment numbers match list
                // positions even when an earlier file fails.
                id++;
                try
                {
                    string summary;
                    // Text parts are checked first, and PDF and image parts carry no Text. The
                    // else branches therefore only ever see binary parts.
                    foreach (var p in Read(path, id, 0, null, out summary))
                    {
                        if (p.Text != null) blocks.Add(Tools.Text(p.Text));
                        else if (p.Pdf) blocks.Add(new Dictionary<string, object>
                        {
                            { "type", "document" },
                            { "title", Path.GetFileName(path) },
                            { "source", new Dictionary<string, object> { { "type", "base64" }, { "media_type", "application/pdf" }, { "data", Convert.ToBase64String(p.Data) } } }
                        });
                        else blocks.Add(new Dictionary<string, object>
                        {
                            { "type", "image" },
                            { "source", new Dictionary<string, object> { { "type", "base64" }, { "media_type", p.Mime }, { "data", Convert.ToBase64String(p.Data) } } }
                        });
                    }
                    // note is an optional progress callback and is called once per file, on
                    // success or on failure.
                    if (note != null) note("Đã đọc tệp " + summary);
                }
                catch (Exception e)
                {
                    // A failed file still yields a text block with the error message, so the model
                    // sees which attachment broke instead of it silently vanishing.
                    blocks.Add(Tools.Text("[Tệp đính kèm " + id + ": " + Path.GetFileName(path) + "] — LỖI đọc tệp: " + e.Message));
                    if (note != null) note("Không đọc được " + Path.GetFileName(path) + ": " + e.Message);
                }
            }
            return blocks;
        }

        /// <summary>Công cụ file_read cho tác nhân: đọc một tệp trên ổ đĩa (Excel, ảnh, DXF, Word, văn bản) theo path, offset và sheet.</summary>
        internal static List<object> ForTool(Dictionary<string, object> input)
        {
            // Surrounding quotes are stripped because a path copied with quotes would otherwise
            // not be found.
            var path = AiJson.Str(input, "path", "").Trim().Trim('"');
            if (path == "") throw new ArgumentException("thiếu path");
            // The offset arrives as a number and is truncated to int. A missing value means
            // reading from the start.
            var offset = (int)AiJson.Num(input, "offset", 0);
            string summary;
            var blocks = new List<object>();
            foreach (var p in Read(path, 0, offset, AiJson.Str(input, "sheet", null), out summary))
            {
                if (p.Text != null) blocks.Add(Tools.Text(p.Text));
                else if (p.Pdf) blocks.Add(Tools.Text("(PDF: công cụ này không gửi được nội dung PDF — người dùng đính kèm tệp vào khung chat để Claude đọc.)"));
                else blocks.Add(new Dictionary<string, object> { { "type", "image" }, { "data", Convert.ToBase64String(p.Data) }, { "mimeType", p.Mime } });
            }
            return blocks;
        }

        // ── ẢNH: thu nhỏ / nén trước khi gửi ────────────────────────────────────
        private static byte[] LoadImage(string path, out string mime)
        {
            // The default mime is used by the resize path, which reassigns it on every return.
            mime = "image/png";
            var ext = Path.GetExtension(path).ToLowerInvariant();
            byte[] raw = File.ReadAllBytes(path);
            try
            {
                using (var ms = new MemoryStream(raw))
                using (var img = Image.FromStream(ms))
                {
                    int w = img.Width, h = img.Height;
                    // Only these formats may be sent back unchanged. BMP and TIFF always go
                    // through re-encoding even when small.
                    bool small = ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif" || ext == ".webp";
                    // Pass-through needs both the longest edge within 1568 px and the byte size
                    // within the image cap.
                    if (small && Math.Max(w, h) <= MaxEdge && raw.Length <= MaxImageBytes)
                    {
                        mime = ext == ".png" ? "image/png" : ext == ".gif" ? "image/gif" : ext == ".webp" ? "image/webp" : "image/jpeg";
                        return raw;
                    }
                    // Scale is capped at 1, so images are never enlarged. Example: 4000x3000 gives
                    // scale 0.392 and a new size of 1568x1176.
                    double scale = Math.Min(1.0, MaxEdge / (double)Math.Max(w, h));
                    int nw = Math.Max(1, (int)Math.Round(w * scale)), nh = Math.Max(1, (int)Math.Round(h * scale));
                    using (var bmp = new Bitmap(nw, nh))
                    {
                        using (var g = Graphics.FromImage(bmp))
                        {
                            // Filling with white first means transparent areas end up white in the
                            // output.
                            g.Clear(Color.White);
                            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                            g.DrawImage(img, 0, 0, nw, nh);
                        }
                        // Thử PNG giữ nét; quá dung lượng thì JPEG.
                        var png = Encode(bmp, ImageFormat.Png, 0);
                        if (png.Length <= MaxImageBytes) { mime = "image/png"; return png; }
                        mime = "image/jpeg";
                        return Encode(bmp, ImageFormat.Jpeg, 88);
                    }
                }
            }
            catch
            {
                // Reached when the image cannot be decoded. Small files of a format the model
                // accepts are still sent as-is, with the mime taken from the extension alone.
                // Anything else returns null.
                if (raw.Length <= MaxImageBytes && (ext == ".webp" || ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif"))
                {
                    mime = ext == ".webp" ? "image/webp" : ext == ".png" ? "image/png" : ext == ".gif" ? "image/gif" : "image/jpeg";
                    return raw;
                }
                return null;
            }
        }

        /// <summary>
        /// The quality q is only used for JPEG, which needs an explicit encoder and quality
        /// parameter. Other formats save with default settings.
        /// </summary>
        private static byte[] Encode(Bitmap b, ImageFormat f, long q)
        {
            using (var ms = new MemoryStream())
            {
                if (f == ImageFormat.Jpeg)
                {
                    // First throws if no JPEG encoder is installed, and that exception leaves
                    // LoadImage through its catch.
                    var enc = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    var p = new EncoderParameters(1);
                    p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, q);
                    b.Save(ms, enc, p);
                }
                else b.Save(ms, f);
                return ms.ToArray();
            }
        }

        // ── VĂN BẢN: nhận dạng mã ký tự ─────────────────────────────────────────
        /// <summary>Đọc văn bản thuần, đoán mã theo BOM rồi thử UTF-8 nghiêm túc, rớt thì coi là mã Việt cũ (Windows-1258).</summary>
        internal static string ReadText(string path)
        {
            var b = File.ReadAllBytes(path);
            // A UTF-16 little-endian BOM is detected and skipped.
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode.GetString(b, 2, b.Length - 2);
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2);
            // A UTF-8 BOM is skipped, but files without one are still tried as UTF-8 below.
            int skip = (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) ? 3 : 0;
            // The decoder is created to throw on invalid byte sequences, which is what triggers
            // the code-page 1258 fallback. Plain ASCII always decodes as UTF-8.
            try { return new UTF8Encoding(false, true).GetString(b, skip, b.Length - skip); }
            catch (DecoderFallbackException) { return Encoding.GetEncoding(1258).GetString(b); }
        }

        // ── EXCEL (.xlsx / .xlsm — OOXML trong zip) ─────────────────────────────
        private static readonly XNamespace XS = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private static readonly XNamespace XR = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace XPR = "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>
        /// Tries an exact entry name, then a case-insensitive match. Returns null when the part is
        /// absent so callers can skip it.
        /// </summary>
        private static XDocument Xml(ZipArchive z, string name)
        {
            var e = z.GetEntry(name) ?? z.Entries.FirstOrDefault(x => string.Equals(x.FullName, name, StringComparison.OrdinalIgnoreCase));
            if (e == null) return null;
            using (var s = e.Open()) return XDocument.Load(s);
        }

        /// <summary>
        /// Walks sheets in workbook order and writes each non-empty row as "row:" followed by
        /// tab-separated "COL=value" pairs, for example "7:\tA=Wall\tC=12".
        /// </summary>
        private static string Excel(string path, string onlySheet, out string extra)
        {
            var sb = new StringBuilder();
            int sheetsOut = 0, rows = 0;
            // ReadWrite sharing allows opening a file that another process still holds open for
            // writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var z = new ZipArchive(fs, ZipArchiveMode.Read))
            {
                // Chuỗi dùng chung
                var strings = new List<string>();
                // The shared string table is loaded once. Each entry joins all its text runs, so
                // rich-text cells come out as one string.
                var sst = Xml(z, "xl/sharedStrings.xml");
                if (sst != null)
                    foreach (var si in sst.Root.Elements(XS + "si"))
                        strings.Add(string.Concat(si.Descendants(XS + "t").Select(t => (string)t)));
                // Sheet (theo thứ tự khai trong workbook) → file xml qua quan hệ
                var wb = Xml(z, "xl/workbook.xml");
                var rels = Xml(z, "xl/_rels/workbook.xml.rels");
                var relMap = new Dictionary<string, string>();
                if (rels != null)
                    foreach (var r in rels.Root.Elements(XPR + "Relationship")) relMap[(string)r.Attribute("Id")] = (string)r.Attribute("Target");
                var sheetList = wb == null ? new List<XElement>() : wb.Descendants(XS + "sheet").ToList();
                foreach (var sh in sheetList)
                {
                    var name = (string)sh.Attribute("name") ?? "Sheet";
                    // An optional sheet filter compares names case-insensitively. Sheets that
                    // don't match are skipped entirely.
                    if (!string.IsNullOrEmpty(onlySheet) && !string.Equals(onlySheet, name, StringComparison.OrdinalIgnoreCase)) continue;
                    var rid = (string)sh.Attribute(XR + "id");
                    string target;
                    if (rid == null || !relMap.TryGetValue(rid, out target)) continue;
                    target = target.TrimStart('/');
                    // Targets are relative to xl/. Example: "worksheets/sheet1.xml" becomes
                    // "xl/worksheets/sheet1.xml", and "/xl/worksheets/sheet1.xml" loses only the
                    // leading slash.
                    if (!target.StartsWith("xl/")) target = "xl/" + target;
                    var ws = Xml(z, target);
                    if (ws == null) continue;
                    sheetsOut++;
                    var rowEls = ws.Descendants(XS + "row").ToList();
                    sb.Append("=== Sheet \"").Append(name).Append("\" (").Append(rowEls.Count).Append(" hàng có dữ liệu) ===\n");
                    foreach (var row in rowEls)
                    {
                        var cells = new SortedDictionary<int, string>();
                        foreach (var c in row.Elements(XS + "c"))
                        {
                            var r = (string)c.Attribute("r") ?? "";
                            var t = (string)c.Attribute("t") ?? "";
                            var v = (string)c.Element(XS + "v");
                            string val;
                            // "s" cells hold an index into the shared strings. A bad or
                            // out-of-range index yields "", which the empty check then skips.
                            if (t == "s") { int i; val = int.TryParse(v, out i) && i >= 0 && i < strings.Count ? strings[i] : ""; }
                            else if (t == "inlineStr") val = string.Concat(c.Descendants(XS + "t").Select(x => (string)x));
                            else if (t == "b") val = v == "1" ? "TRUE" : "FALSE";
                            else val = v ?? "";
                            if (val == "") continue;
                            var col = ColIndex(r);
                            // A cell without a usable reference gets the count of cells kept so
                            // far as its column.
                            if (col < 0) col = cells.Count;
                            // Tabs and line breaks are replaced so each row stays on one output
                            // line and tabs remain separators.
                            cells[col] = val.Replace("\t", " ").Replace("\r", "").Replace("\n", " ⏎ ");
                        }
                        if (cells.Count == 0) continue;
                        rows++;
                        sb.Append(((string)row.Attribute("r") ?? "?")).Append(":");
                        foreach (var kv in cells) sb.Append('\t').Append(ColName(kv.Key)).Append('=').Append(kv.Value);
                        sb.Append('\n');
                        // The limit is checked on the whole buffer, so once passed, each later
                        // sheet also stops after its first non-empty row.
                        if (sb.Length > 240000) { sb.Append("…(bảng còn dài — đọc theo từng sheet bằng file_read với sheet = tên)\n"); break; }
                    }
                }
                extra = sheetsOut + " sheet, " + rows + " hàng";
                // All sheet names from the workbook are listed, including ones excluded by the
                // sheet filter.
                if (sheetList.Count > 0) extra += " (" + string.Join(", ", sheetList.Select(s => (string)s.Attribute("name"))) + ")";
            }
            return sb.ToString();
        }

        /// <summary>"B7" → 1 (cột từ 0); không đọc được → -1.</summary>
        private static int ColIndex(string r)
        {
            // Reads the leading letters as a base-26 number with A=1. Example: "AA3" gives 1 then
            // 1*26+1 = 27, returned as 26. A reference without letters returns -1.
            int n = 0, i = 0;
            while (i < r.Length && char.IsLetter(r[i])) { n = n * 26 + (char.ToUpperInvariant(r[i]) - 'A' + 1); i++; }
            return i == 0 ? -1 : n - 1;
        }

        /// <summary>Cột hiển thị kiểu Excel: 0 → A, 25 → Z, 26 → AA.</summary>
        private static string ColName(int i)
        {
            var s = "";
            // Converts to 1-based, then emits letters in bijective base 26. Example: 26 becomes
            // 27, giving m=0 'A' with i=1, then m=0 'A', so the result is "AA".
            for (i++; i > 0; i = (i - 1) / 26)
            {
                int m = (i - 1) % 26;
                s = (char)('A' + m) + s;
            }
            return s;
        }

        // ── WORD (.docx) ─────────────────────────────────────────────────────────
        private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        private static string Docx(string path)
        {
            var sb = new StringBuilder();
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var z = new ZipArchive(fs, ZipArchiveMode.Read))
            {
                var doc = Xml(z, "word/document.xml");
                var body = doc == null ? null : doc.Root.Element(W + "body");
                if (body == null) return "";
                // Only direct children of the body are visited, so paragraphs and tables are kept
                // in document order. Other body elements produce nothing.
                foreach (var el in body.Elements())
                {
                    if (el.Name == W + "p")
                    {
                        var line = Para(el);
                        if (line.Trim() != "") sb.Append(line).Append('\n');
                    }
                    else if (el.Name == W + "tbl")
                    {
                        sb.Append("[Bảng]\n");
                        foreach (var tr in el.Elements(W + "tr"))
                            sb.Append(string.Join("\t", tr.Elements(W + "tc").Select(tc => string.Join(" ", tc.Elements(W + "p").Select(Para)).Trim()))).Append('\n');
                        sb.Append("[/Bảng]\n");
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>Một đoạn Word: nối các chạy chữ, giữ tab và xuống dòng.</summary>
        private static string Para(XElement p)
        {
            var sb = new StringBuilder();
            // Descendants are visited in document order, so text, tabs and breaks interleave as
            // they appear across runs.
            foreach (var d in p.Descendants())
            {
                if (d.Name == W + "t") sb.Append((string)d);
                else if (d.Name == W + "tab") sb.Append('\t');
                else if (d.Name == W + "br") sb.Append('\n');
            }
            return sb.ToString();
        }

        // ── DXF (bản vẽ CAD ở dạng văn bản) ─────────────────────────────────────
        private class DxfEnt { public string Type; public List<KeyValuePair<int, string>> G = new List<KeyValuePair<int, string>>(); }

        /// <summary>Bóc DXF ASCII: đơn vị ($INSUNITS), đếm đối tượng theo loại và lớp, rồi liệt kê từng đối tượng với toạ độ theo đơn vị bản vẽ.</summary>
        private static string Dxf(string path, out string extra)
        {
            var raw = ReadText(path);
            // ReadText decodes the file as text, so binary DXF is detected by its leading
            // signature and returned as a note only.
            if (raw.StartsWith("AutoCAD Binary DXF")) { extra = "DXF nhị phân"; return "(DXF nhị phân — lưu lại dạng ASCII DXF rồi gửi.)"; }
            var lines = raw.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            var pairs = new List<KeyValuePair<int, string>>();
            // DXF alternates a group-code line and a value line.
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                int code;
                // When a code line is not an integer, i-- followed by i += 2 advances by one line,
                // so parsing resyncs on the next line.
                if (!int.TryParse(lines[i].Trim(), out code)) { i--; continue; }
                pairs.Add(new KeyValuePair<int, string>(code, lines[i + 1].Trim()));
            }
            var units = "";
            string sec = null, varName = null;
            var ents = new List<DxfEnt>();
            DxfEnt cur = null;
            for (int i = 0; i < pairs.Count; i++)
            {
                var p = pairs[i];
                // A SECTION pair followed by a code-2 pair names the section, and that name pair
                // is consumed here.
                if (p.Key == 0 && p.Value == "SECTION" && i + 1 < pairs.Count && pairs[i + 1].Key == 2) { sec = pairs[i + 1].Value; i++; cur = null; continue; }
                if (p.Key == 0 && p.Value == "ENDSEC") { sec = null; cur = null; continue; }
                if (sec == "HEADER")
                {
                    // In HEADER a code-9 pair names the current variable, and code 70 under
                    // $INSUNITS holds the unit code.
                    if (p.Key == 9) varName = p.Value;
                    else if (varName == "$INSUNITS" && p.Key == 70) units = p.Value;
                    continue;
                }
                // Only the ENTITIES section is collected, so entities defined inside BLOCKS are
                // not listed.
                if (sec != "ENTITIES") continue;
                // Each code-0 pair starts a new entity, and the following groups attach to it
                // until the next 0.
                if (p.Key == 0) { cur = new DxfEnt { Type = p.Value }; ents.Add(cur); continue; }
                if (cur != null) cur.G.Add(p);
            }
            var sb = new StringBuilder();
            var ud = units == "4" ? "mm" : units == "6" ? "m" : units == "5" ? "cm" : units == "1" ? "inch" : units == "" ? "chưa ghi" : "mã " + units;
            // VERTEX and SEQEND only carry POLYLINE data, so they are left out of the type and
            // layer counts.
            var byType = ents.Where(e => e.Type != "SEQEND" && e.Type != "VERTEX").GroupBy(e => e.Type).Select(g => g.Key + " " + g.Count());
            var byLayer = ents.Where(e => e.Type != "SEQEND" && e.Type != "VERTEX").GroupBy(e => G(e, 8, "0")).Select(g => g.Key + " " + g.Count());
            sb.Append("Đơn vị ($INSUNITS): ").Append(ud).Append('\n');
            sb.Append("Số đối tượng theo loại: ").Append(string.Join(", ", byType)).Append('\n');
            sb.Append("Theo lớp: ").Append(string.Join(", ", byLayer)).Append('\n');
            sb.Append("Đối tượng (loại lớp: hình học; toạ độ theo đơn vị bản vẽ):\n");
            int shown = 0;
            for (int i = 0; i < ents.Count; i++)
            {
                var e = ents[i];
                string txt = null;
                var layer = G(e, 8, "0");
                switch (e.Type)
                {
                    case "LINE": txt = "LINE " + layer + ": " + Pt(e, 10, 20) + " - " + Pt(e, 11, 21); break;
                    case "CIRCLE": txt = "CIRCLE " + layer + ": tâm " + Pt(e, 10, 20) + " r=" + G(e, 40, "?"); break;
                    case "ARC": txt = "ARC " + layer + ": tâm " + Pt(e, 10, 20) + " r=" + G(e, 40, "?") + " góc " + G(e, 50, "?") + "→" + G(e, 51, "?"); break;
                    case "POINT": txt = "POINT " + layer + ": " + Pt(e, 10, 20); break;
                    // Text is joined from code-3 chunks and the code-1 remainder in file order,
                    // and "\P" paragraph breaks become " / ".
                    case "TEXT": case "MTEXT": txt = e.Type + " " + layer + ": " + Pt(e, 10, 20) + " cao " + G(e, 40, "?") + " \"" + string.Concat(e.G.Where(g => g.Key == 3 || g.Key == 1).Select(g => g.Value)).Replace("\\P", " / ") + "\""; break;
                    case "INSERT": txt = "INSERT " + layer + ": block \"" + G(e, 2, "?") + "\" tại " + Pt(e, 10, 20) + " tỉ lệ " + G(e, 41, "1") + "," + G(e, 42, "1") + " góc " + G(e, 50, "0"); break;
                    case "LWPOLYLINE":
                        {
                            var xs = e.G.Where(g => g.Key == 10).Select(g => g.Value).ToList();
                            var ys = e.G.Where(g => g.Key == 20).Select(g => g.Value).ToList();
                            // Bit 1 of flag group 70 marks a closed polyline.
                            var closed = (Int(G(e, 70, "0")) & 1) == 1;
                            // Any non-zero code-42 bulge means at least one segment is an arc,
                            // which the vertex list alone does not show.
                            var bulged = e.G.Any(g => g.Key == 42 && g.Value != "0" && g.Value != "0.0");
                            txt = "LWPOLYLINE " + layer + (closed ? " (kín)" : "") + (bulged ? " (có cung)" : "") + ": " + string.Join(" ", Enumerable.Range(0, Math.Min(xs.Count, ys.Count)).Select(k => "(" + Num(xs[k]) + "," + Num(ys[k]) + ")"));
                            break;
                        }
                    case "POLYLINE":
                        {
                            var pts = new List<string>();
                            var j = i + 1;
                            // Old-style POLYLINE vertices are separate VERTEX entities that follow
                            // it, so they are gathered from the following list entries.
                            while (j < ents.Count && ents[j].Type == "VERTEX") { pts.Add(Pt(ents[j], 10, 20)); j++; }
                            txt = "POLYLINE " + layer + ((Int(G(e, 70, "0")) & 1) == 1 ? " (kín)" : "") + ": " + string.Join(" ", pts);
                            break;
                        }
                    case "ELLIPSE": txt = "ELLIPSE " + layer + ": tâm " + Pt(e, 10, 20) + " trục " + Pt(e, 11, 21) + " tỉ lệ " + G(e, 40, "?"); break;
                    case "SPLINE": { var xs = e.G.Where(g => g.Key == 10).Select(g => g.Value).ToList(); var ys = e.G.Where(g => g.Key == 20).Select(g => g.Value).ToList(); txt = "SPLINE " + layer + ": điểm điều khiển " + string.Join(" ", Enumerable.Range(0, Math.Min(xs.Count, ys.Count)).Select(k => "(" + Num(xs[k]) + "," + Num(ys[k]) + ")")); break; }
                    case "HATCH": txt = "HATCH " + layer + ": mẫu " + G(e, 2, "?"); break;
                    // Shows definition points 13/23 and 14/24 and the measurement stored in group
                    // 42.
                    case "DIMENSION": txt = "DIMENSION " + layer + ": " + Pt(e, 13, 23) + " - " + Pt(e, 14, 24) + " số đo " + G(e, 42, "?"); break;
                    case "SOLID": case "3DFACE": txt = e.Type + " " + layer + ": " + Pt(e, 10, 20) + " " + Pt(e, 11, 21) + " " + Pt(e, 12, 22) + " " + Pt(e, 13, 23); break;
                    // These were already consumed by their POLYLINE, so they are skipped and not
                    // counted as shown.
                    case "VERTEX": case "SEQEND": continue;
                    default: txt = e.Type + " " + layer; break;
                }
                if (txt != null) { sb.Append(txt).Append('\n'); shown++; }
            }
            extra = shown + " đối tượng, đơn vị " + ud;
            return sb.ToString();
        }

        /// <summary>
        /// Returns the first matching group only. Entities with repeated codes are read through
        /// their group list instead.
        /// </summary>
        private static string G(DxfEnt e, int code, string def)
        {
            foreach (var p in e.G) if (p.Key == code) return p.Value;
            return def;
        }

        /// <summary>
        /// Unparsable flags count as 0, so a bad value reads as "not closed".
        /// </summary>
        private static int Int(string s) { int n; return int.TryParse(s, out n) ? n : 0; }

        /// <summary>Số ngắn gọn cho người đọc: 12345.678912 → 12345.679.</summary>
        private static string Num(string s)
        {
            double d;
            // Rounds to three decimals with invariant culture, so "0.1000000" gives "0.1". A
            // non-numeric value is returned unchanged.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? Math.Round(d, 3).ToString(CultureInfo.InvariantCulture) : s;
        }

        /// <summary>Toạ độ một điểm: "(120.5,305)" trong đơn vị bản vẽ, làm tròn cho gọn.</summary>
        private static string Pt(DxfEnt e, int cx, int cy) { return "(" + Num(G(e, cx, "0")) + "," + Num(G(e, cy, "0")) + ")"; }

        /// <summary>
        /// One piece of a read file. Text parts carry Text, while images and PDFs carry Data and
        /// Mime, with Pdf marking the PDF case.
        /// </summary>
        internal class Part
        {
            public string Text;
            public byte[] Data;
            public string Mime;
            public bool Pdf;
        }
    }
}
