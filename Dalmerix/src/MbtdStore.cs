/*
 * Reads and writes the .mbtd plan format: a JSON object whose Free key holds the PgFree layout,
 * with optional Lot, Look, Struct and Extra sections. Load parses text with the small Parse reader
 * and maps the maps onto classes by reflection in To. It also records file metadata and
 * unrecognised keys in the document's MbFile, then stores a content signature as the baseline.
 * Save rebuilds the text with Write and bumps Rev only when the signature of options, layout, lot
 * and look differs from that baseline. It also writes unknown root keys, the raw Struct and kept
 * Extra entries back out. Changed compares the same signature without writing, and a file with a
 * newer format version loads read-only so Save refuses it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace TorvoLia {
    // Ver = phiên bản format: file mới hơn app → read-only.
    public class MbtdDoc {
        /// <summary>
        /// Lot, Look and Struct are the optional sections written next to Free; Fork replaces Lot
        /// and Look with their Clone results but shares Struct.
        /// </summary>
        public MbLot Lot;
        public MbLook Look;
        public MbStruct Struct;
        /// <summary>
        /// Identity and version data live in MbFile F; these properties only read it.
        /// </summary>
        public string Id { get { return F.Id; } }
        public long Rev { get { return F.Rev; } }
        public string By { get { return F.By; } }
        public int FileVer { get { return F.Ver; } }
        public bool ReadOnly { get { return F.ReadOnly; } }
        public string ReadOnlyWhy { get { return F.Why; } }
        /// <summary>
        /// Example: Struct.Rev 4 against file Rev 5 (one content-changing save later) reports
        /// stale; no Struct is never stale.
        /// </summary>
        public bool StructStale { get { return Struct != null && Struct.Rev < F.Rev; } }
        /// <summary>
        /// MemberwiseClone copies references, so the fork shares the same F (Id, Rev, Base,
        /// read-only state) and Struct with the original.
        /// </summary>
        public MbtdDoc Fork() {
            MbtdDoc x = (MbtdDoc)MemberwiseClone();
            x.Lot = Lot != null ? Lot.Clone() : null; x.Look = Look != null ? Look.Clone() : null;
            return x;
        }
        /// <summary>
        /// Starts with a fresh Id and Ver 2; Load fills it and NewHouse swaps it for a new one.
        /// </summary>
        internal MbFile F = new MbFile();
    }
    /// <summary>
    /// Per-file bookkeeping that Load fills and Save reads back; not visible outside the assembly.
    /// </summary>
    internal class MbFile {
        /// <summary>
        /// "N" format gives 32 hex digits without dashes; Load replaces it only with a non-empty
        /// string Id.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public int Ver = 2; public long Rev; public string By;
        public bool ReadOnly; public string Why;     // ver mới hơn → chỉ xem
        public string Base;                          // chữ ký bản đĩa/đã-load; rỗng = chưa từng lên đĩa
        public Dictionary<string, object> Root;      // key root không nhận ra — ghi lại như cũ
        public Dictionary<string, object> ExtraRaw;  // Extra đọc lên từ file
        /// <summary>
        /// StructParsed is the object parsed from StructRaw; Save writes the raw map only while
        /// Doc.Struct is still that same reference.
        /// </summary>
        public object StructRaw; public MbStruct StructParsed;   // Struct gốc, ghi lại khi không sửa
    }
    /// <summary>
    /// Thrown by Save for a read-only document; as an InvalidOperationException it is also caught
    /// by handlers for that base type.
    /// </summary>
    public class MbtdReadOnlyException : InvalidOperationException {
        public MbtdReadOnlyException(string m) : base(m) { }
    }

    /// <summary>
    /// Static entry point: all per-file state lives in the PgFree's MbtdDoc; the only static
    /// settings are Tool and the constants.
    /// </summary>
    public static class PlanStore {
        public const string Ext = ".mbtd";
        public const int FormatVer = 2;   // ver lớn hơn → read-only
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        /// <summary>
        /// Root keys handled explicitly; any other root key is kept in MbFile.Root on load and
        /// appended after Extra on save.
        /// </summary>
        static readonly string[] Known = { "Dalmerix", "Ver", "Id", "Rev", "Saved", "By", "Opt", "Free", "Lot", "Look", "Struct", "Extra" };
        /// <summary>
        /// Stamped into By on every save, replacing the By read from the file.
        /// </summary>
        public static string Tool = "MBTD";

        // Key root không nhận ra giữ nguyên; Rev tăng khi chữ ký nội dung đổi.
        public static string Save(PgFree e, Dictionary<string, string> extra) { return Save(e, extra, false); }
        // keepFileExtra: true = giữ cả key văn bản cũ của Extra trong file; false = chỉ giữ key có cấu trúc.
        public static string Save(PgFree e, Dictionary<string, string> extra, bool keepFileExtra) {
            // A session without a document gets a fresh one: Rev 0 and null Base, so its first
            // save writes Rev 1.
            if (e.Doc == null) e.Doc = new MbtdDoc();
            MbtdDoc d = e.Doc; MbFile f = d.F;
            // Throws before Rev or Base change, so a read-only document stays exactly as loaded.
            if (f.ReadOnly) throw new MbtdReadOnlyException(f.Why ?? "file chỉ đọc");
            // The same four strings feed both the signature and the output, so what is hashed
            // matches what is written.
            string opt = e.O != null ? e.O.Save() : "";
            string free = Json(e, 1);
            string lot = d.Lot != null ? Json(d.Lot, 1) : null;
            // An empty Look counts as no Look: it is neither hashed nor written.
            string look = d.Look != null && !d.Look.IsEmpty ? Json(d.Look, 1) : null;
            string sig = Sig(opt, free, lot, look);
            // Example: load a file at Rev 7 and save unchanged, sig equals Base and Rev stays 7;
            // edit a box, Rev becomes 8 and Base moves to the new sig, so a second identical save
            // keeps 8.
            if (sig != f.Base) { f.Rev++; f.Base = sig; }    // xuất phát từ Load: Rev không đổi
            // Every save stamps the current FormatVer, whatever version was read.
            f.By = Tool; f.Ver = FormatVer;
            StringBuilder sb = new StringBuilder();
            sb.Append('{');
            bool first = true;
            Prop(sb, ref first, "Dalmerix", "MBTD");
            Prop(sb, ref first, "Ver", FormatVer);
            Prop(sb, ref first, "Id", f.Id);
            Prop(sb, ref first, "Rev", f.Rev);
            Prop(sb, ref first, "Saved", DateTime.Now.ToString("yyyy-MM-dd HH:mm", CI));   // không ảnh hưởng Rev
            Prop(sb, ref first, "By", f.By);
            // Opt is written as a JSON string holding the options' own text, not as a nested
            // object.
            Prop(sb, ref first, "Opt", opt);
            Key(sb, ref first, "Free"); sb.Append(free);
            if (lot != null) { Key(sb, ref first, "Lot"); sb.Append(lot); }
            if (look != null) { Key(sb, ref first, "Look"); sb.Append(look); }
            // Struct is written whenever present but is not part of the signature, so a Struct
            // edit alone never bumps Rev.
            if (d.Struct != null) {
                Key(sb, ref first, "Struct");
                // giữ nguyên cả key lạ: chỉ ghi theo kiểu khi Struct đã bị thay
                if (f.StructRaw != null && ReferenceEquals(d.Struct, f.StructParsed)) Write(sb, f.StructRaw, 1);
                else Write(sb, d.Struct, 1);
            }
            // Merges preserved file entries with the caller's strings; null means the Extra key is
            // left out entirely.
            Dictionary<string, object> ex = ExtraOut(f.ExtraRaw, extra, keepFileExtra);
            if (ex != null) { Key(sb, ref first, "Extra"); Write(sb, ex, 1); }
            // Unknown root keys go last in the order they were read, skipping any that match a
            // Known key so no key is written twice.
            if (f.Root != null) foreach (KeyValuePair<string, object> kv in f.Root)
                if (Array.IndexOf(Known, kv.Key) < 0) Prop(sb, ref first, kv.Key, kv.Value);
            NL(sb, 0); sb.Append('}');
            return sb.ToString();
        }

            /// <summary>
            /// Returns null only when the caller passes no extra and the file has nothing to keep:
            /// no raw map, or keep false with no list or map values. Otherwise raw entries survive
            /// if keep is true or they are structured, then caller entries overwrite them and a
            /// null value deletes the key. Example: raw {a:"1", p:[...]}, keep false, extra {b:"2",
            /// p:null} gives {b:"2"}.
            /// </summary>
            static Dictionary<string, object> ExtraOut(Dictionary<string, object> raw, Dictionary<string, string> extra, bool keep) {
                if (extra == null) {
                    if (raw == null || (!keep && !System.Linq.Enumerable.Any(raw.Values, IsStructured))) return null;
                }
                Dictionary<string, object> d = new Dictionary<string, object>();
                if (raw != null) foreach (KeyValuePair<string, object> kv in raw)
                    if (keep || IsStructured(kv.Value)) d[kv.Key] = kv.Value;
                if (extra != null) foreach (KeyValuePair<string, string> kv in extra) {
                    if (kv.Value == null) d.Remove(kv.Key); else d[kv.Key] = kv.Value;
                }
                return d;
            }
            /// <summary>
            /// Only parsed lists and maps count as structured; strings, numbers and booleans are
            /// scalar.
            /// </summary>
            static bool IsStructured(object v) { return v is IDictionary || v is IList; }

        /// <summary>
        /// Returns the layout with a new MbtdDoc attached; extra receives scalar Extra values as
        /// invariant-culture strings, and saved receives the Saved text or "".
        /// </summary>
        public static PgFree Load(string text, PgOpt def, out Dictionary<string, string> extra, out string saved) {
            extra = new Dictionary<string, string>(); saved = "";
            // A root that is not a JSON object becomes null here and is rejected below.
            Dictionary<string, object> d = Parse(text) as Dictionary<string, object>;
            // Any JSON object with a Free key is accepted. A Dalmerix key is optional, but when
            // present it must be exactly "MBTD".
            if (d == null || !d.ContainsKey("Free") || (d.ContainsKey("Dalmerix") && d["Dalmerix"] as string != "MBTD"))
                throw new FormatException("không phải file bố trí MBTD của Dalmerix");
            // Free is mapped onto PgFree by reflection; missing fields keep their defaults.
            PgFree e = (PgFree)To(typeof(PgFree), d["Free"]);
            MbtdDoc doc = new MbtdDoc(); e.Doc = doc;
            MbFile f = doc.F;
            // Numbers parse as double, so Ver 2.0 becomes 2; a missing or non-numeric Ver counts
            // as version 1.
            f.Ver = d.TryGetValue("Ver", out object vv) && vv is double ? (int)Math.Round((double)vv) : 1;
            // A newer file still loads fully but is marked ReadOnly with this message, which Save
            // later throws as MbtdReadOnlyException.
            if (f.Ver > FormatVer) { f.ReadOnly = true; f.Why = "File từ phiên bản Dalmerix mới hơn (định dạng MBTD bản " + f.Ver.ToString(CI) + ", bản đang chạy hiểu tới bản " + FormatVer.ToString(CI) + ") — chỉ mở để xem, không lưu đè được. Cập nhật Dalmerix / app để sửa file này."; }
            if (d.TryGetValue("Id", out object iv) && iv is string && ((string)iv).Length > 0) f.Id = (string)iv;
            // Rev is rounded from the parsed double; if absent it stays 0.
            if (d.TryGetValue("Rev", out object rv) && rv is double) f.Rev = (long)Math.Round((double)rv);
            if (d.TryGetValue("By", out object bv) && bv is string) f.By = (string)bv;
            // Lot and Look are read only when they are JSON objects; other shapes are ignored.
            if (d.TryGetValue("Lot", out object lv) && lv is Dictionary<string, object>) doc.Lot = (MbLot)To(typeof(MbLot), lv);
            if (d.TryGetValue("Look", out object kv2) && kv2 is Dictionary<string, object>) doc.Look = (MbLook)To(typeof(MbLook), kv2);
            // The raw map is kept so an untouched Struct is written back as read, keys MbStruct
            // doesn't know included.
            if (d.TryGetValue("Struct", out object sv) && sv is Dictionary<string, object>) {
                f.StructRaw = sv;
                // If mapping throws, an empty MbStruct is used and registered as StructParsed, so
                // an untouched save still writes the raw map rather than the empty object.
                try { doc.Struct = (MbStruct)To(typeof(MbStruct), sv); } catch { doc.Struct = null; }
                f.StructParsed = doc.Struct;
                if (doc.Struct == null) doc.Struct = f.StructParsed = new MbStruct();
            }
            // Non-Known root keys are collected for Save to append; Root stays null when there are
            // none.
            foreach (KeyValuePair<string, object> kv in d)
                if (Array.IndexOf(Known, kv.Key) < 0) { if (f.Root == null) f.Root = new Dictionary<string, object>(); f.Root[kv.Key] = kv.Value; }
            string opt = d.ContainsKey("Opt") ? d["Opt"] as string : null;
            // Options come from the Opt string parsed over def, or a clone of def when Opt is
            // missing or empty; PgOpt.Typical(3, true) stands in when def is null.
            e.O = !string.IsNullOrEmpty(opt) ? PgOpt.Parse(opt, def ?? PgOpt.Typical(3, true)) : (def ?? PgOpt.Typical(3, true)).Clone();
            // Missing keys leave collections null; they are replaced with empty ones so later code
            // can iterate without null checks.
            if (e.Grid == null) e.Grid = new PgGrid();
            if (e.Cuts == null) e.Cuts = new List<PgCut>();
            if (e.Floors == null) e.Floors = new List<PgFreeFloor>();
            foreach (PgFreeFloor fl in e.Floors) {
                if (fl.Boxes == null) fl.Boxes = new List<PgBox>();
                if (fl.Opens == null) fl.Opens = new List<PgFreeOpen>();
                if (fl.Hide == null) fl.Hide = new List<double[]>();
                if (fl.Walls == null) fl.Walls = new List<PgWallT>();
                foreach (PgBox b in fl.Boxes) if (b.Furn == null) b.Furn = new List<PgFurn>();
            }
            // Highest box Id over all floors, 0 when there are no floors or boxes; Next is raised
            // above it so new boxes get unused Ids. Example: Ids 3 and 9 with Next 5 give Next 10.
            int mx = e.Floors.Max(fl => (int?)fl.Boxes.Select(b => b.Id).DefaultIfEmpty(0).Max()) ?? 0;
            if (e.Next <= mx) e.Next = mx + 1;
            // Only scalar values reach the caller; the whole map is kept in ExtraRaw so ExtraOut
            // can write lists and maps back.
            if (d.ContainsKey("Extra") && d["Extra"] is Dictionary<string, object> xd) {
                f.ExtraRaw = xd;
                foreach (KeyValuePair<string, object> kv in xd)
                    if (kv.Value != null && !(kv.Value is IList || kv.Value is IDictionary))
                        extra[kv.Key] = Convert.ToString(kv.Value, CI);
            }
            if (d.ContainsKey("Saved")) saved = d["Saved"] as string ?? "";
            // If FreeOwnDoors throws, DoorVer is set to 1 and loading continues.
            try { PlanGen.FreeOwnDoors(e); } catch { e.DoorVer = 1; }
            // The baseline is taken after all normalisation, so Changed and Save compare with the
            // loaded content as this code would write it, not with the raw text.
            f.Base = Sig(e.O.Save(), Json(e, 1), doc.Lot != null ? Json(doc.Lot, 1) : null,
                doc.Look != null && !doc.Look.IsEmpty ? Json(doc.Look, 1) : null);
            return e;
        }

        /// <summary>
        /// Gives the document a new identity: a fresh MbFile means a new Id, Rev 0, Ver 2, not
        /// read-only and null Base, so Changed reports true and the next save writes Rev 1. Unknown
        /// root keys, Extra and raw Struct data carry over.
        /// </summary>
        public static void NewHouse(PgFree e) {
            if (e.Doc == null) { e.Doc = new MbtdDoc(); return; }
            MbFile old = e.Doc.F, f = new MbFile();
            f.Root = old.Root; f.ExtraRaw = old.ExtraRaw;
            f.StructRaw = old.StructRaw; f.StructParsed = old.StructParsed;
            e.Doc.F = f;
        }

        // Lô: Doc.Lot → Extra key "lot".
        public static List<double[]> LotOf(PgFree e, IDictionary<string, string> extra) {
            // The document polygon wins only with at least three points; otherwise the Extra "lot"
            // string is parsed, and null results when neither exists.
            if (e != null && e.Doc != null && e.Doc.Lot != null && e.Doc.Lot.Poly != null && e.Doc.Lot.Poly.Count >= 3) return e.Doc.Lot.Poly;
            if (extra == null || !extra.TryGetValue("lot", out string l)) return null;
            return MbLot.FromExtra(l);
        }
        // Look: Doc.Look → Extra.
        public static MbLook LookOf(PgFree e, IDictionary<string, string> extra) {
            // An empty Look falls through to the Extra-based one.
            if (e != null && e.Doc != null && e.Doc.Look != null && !e.Doc.Look.IsEmpty) return e.Doc.Look;
            return MbLook.FromExtra(extra);
        }

        // true khi nội dung phiên khác bản đĩa/đã-load.
        public static bool Changed(PgFree e) {
            if (e == null || e.Doc == null) return false;   // phiên chưa từng gắn .mbtd
            MbtdDoc d = e.Doc;
            // Same signature as Save but without writing or touching Rev; a document with null
            // Base always reports true.
            return Sig(e.O != null ? e.O.Save() : "", Json(e, 1), d.Lot != null ? Json(d.Lot, 1) : null,
                d.Look != null && !d.Look.IsEmpty ? Json(d.Look, 1) : null) != d.F.Base;
        }
        // Chữ ký nội dung (FNV-1a + độ dài).
        static string Sig(string opt, string free, string lot, string look) {
            // 64-bit FNV-1a over each UTF-16 char, with separator chars between parts so moving
            // text from one part to the next changes the hash; null lot or look hashes like "".
            // The result is 16 hex digits, a colon and the total char count.
            ulong h = 1469598103934665603UL; long n = 0;
            foreach (string s in new[] { opt, "\x01", free, "\x02", lot ?? "", "\x03", look ?? "" })
                foreach (char c in s) { h = (h ^ c) * 1099511628211UL; n++; }
            return h.ToString("x16", CI) + ":" + n.ToString(CI);
        }

        // Json — Dictionary<string,object> / List<object> / string / double / bool / null; double ghi "R".
        static string Json(object v, int ind) { StringBuilder sb = new StringBuilder(); Write(sb, v, ind); return sb.ToString(); }
        /// <summary>
        /// Writes a comma unless first, a newline at indent 1, then the quoted key and colon; used
        /// for every root property in Save.
        /// </summary>
        static void Key(StringBuilder sb, ref bool first, string k) { if (!first) sb.Append(','); first = false; NL(sb, 1); Str(sb, k); sb.Append(':'); }
        static void Prop(StringBuilder sb, ref bool first, string k, object v) { Key(sb, ref first, k); Write(sb, v, 1); }
        /// <summary>
        /// Decides whether a List&lt;object&gt; of numbers prints on one line.
        /// </summary>
        static bool Num(object x) { return x is double || x is int || x is long || x is float || x is decimal || x is short; }
        /// <summary>
        /// Public, writable instance fields not marked MbSkip; Write and To share this set, so
        /// reading and writing cover the same fields.
        /// </summary>
        static IEnumerable<FieldInfo> Fields(Type t) { return t.GetFields(BindingFlags.Public | BindingFlags.Instance).Where(fi => !fi.IsInitOnly && !fi.IsLiteral && !fi.IsDefined(typeof(MbSkipAttribute), false)); }
        /// <summary>
        /// Order matters: string is tested before IEnumerable because a string is enumerable,
        /// dictionaries before lists, and anything else is written field by field.
        /// </summary>
        static void Write(StringBuilder sb, object v, int ind) {
            if (v == null) { sb.Append("null"); return; }
            Type t = v.GetType();
            if (v is string) { Str(sb, (string)v); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            // NaN and infinities have no JSON form and become null; "R" keeps enough digits for
            // the value to parse back exactly.
            if (v is double) { double x = (double)v; sb.Append(double.IsNaN(x) || double.IsInfinity(x) ? "null" : x.ToString("R", CI)); return; }
            if (v is int || v is long || v is short || v is float || v is decimal) { sb.Append(Convert.ToString(v, CI)); return; }
            if (v is IDictionary) {
                IDictionary d = (IDictionary)v; sb.Append('{'); bool first = true;
                // Keys are stringified with invariant culture and values indent one level deeper.
                foreach (System.Collections.DictionaryEntry kv in d) { if (!first) sb.Append(','); first = false; NL(sb, ind + 1); Str(sb, Convert.ToString(kv.Key, CI)); sb.Append(':'); Write(sb, kv.Value, ind + 1); }
                NL(sb, ind); sb.Append('}'); return;
            }
            if (v is IEnumerable) {
                sb.Append('[');
                // Numeric arrays and all-number lists print inline, e.g. [1,2.5,3]; other lists
                // put each item on its own line, and an empty list prints as [].
                bool first = true, flat = t == typeof(double[]) || t == typeof(List<double>) || (v is List<object> && ((List<object>)v).All(Num));
                foreach (object o in (IEnumerable)v) {
                    if (!first) sb.Append(',');
                    first = false;
                    if (!flat) { NL(sb, ind + 1); }
                    Write(sb, o, ind + 1);
                }
                if (!flat && !first) NL(sb, ind);
                sb.Append(']'); return;
            }
            // Plain objects: fields first, then MbMore entries whose names don't match a field, so
            // unknown keys read by To are written again.
            sb.Append('{'); bool fi2 = true;
            bool omit = v is IMbOmitNull;
            HashSet<string> known = new HashSet<string>();
            foreach (FieldInfo fld in Fields(t)) {
                object fv = fld.GetValue(v); known.Add(fld.Name);
                // IMbOmitNull types drop null fields; MbOmitEmpty fields are also dropped when
                // null, an empty collection or IMbEmpty reporting empty.
                if (omit && fv == null) continue;
                if (fld.IsDefined(typeof(MbOmitEmptyAttribute), false) && (fv == null || (fv is ICollection && ((ICollection)fv).Count == 0) || (fv is IMbEmpty && ((IMbEmpty)fv).IsEmpty))) continue;
                if (!fi2) sb.Append(',');
                fi2 = false;
                NL(sb, ind + 1); Str(sb, fld.Name); sb.Append(':'); Write(sb, fv, ind + 1);
            }
            if (v is MbMore && ((MbMore)v).More != null) foreach (KeyValuePair<string, object> kv in ((MbMore)v).More) {
                if (known.Contains(kv.Key)) continue;
                if (!fi2) sb.Append(',');
                fi2 = false;
                NL(sb, ind + 1); Str(sb, kv.Key); sb.Append(':'); Write(sb, kv.Value, ind + 1);
            }
            NL(sb, ind); sb.Append('}');
        }
        /// <summary>
        /// Indent is capped at 40 spaces, reached at depth 20.
        /// </summary>
        static void NL(StringBuilder sb, int ind) { sb.Append('\n'); sb.Append(' ', Math.Min(40, ind * 2)); }
        static void Str(StringBuilder sb, string s) {
            sb.Append('"');
            foreach (char c in s) {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < 32) sb.Append("\\u" + ((int)c).ToString("x4", CI));
                else sb.Append(c);
            }
            sb.Append('"');
        }

        // ---- parser vừa đủ ----
        public static object Parse(string s) { int i = 0; object v = Val(s, ref i); Ws(s, ref i); if (i < s.Length) throw new FormatException("thừa ký tự ở vị trí " + i); return v; }
        /// <summary>
        /// A byte-order mark anywhere counts as whitespace.
        /// </summary>
        static void Ws(string s, ref int i) { while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == '\uFEFF')) i++; }
        static object Val(string s, ref int i) {
            Ws(s, ref i);
            if (i >= s.Length) throw new FormatException("hết file giữa chừng");
            char c = s[i];
            if (c == '{') {
                Dictionary<string, object> d = new Dictionary<string, object>();
                i++; Ws(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return d; }
                while (true) {
                    Ws(s, ref i);
                    // Keys are parsed as any value and cast to string, so a non-string key throws
                    // InvalidCastException rather than FormatException.
                    string k = (string)Val(s, ref i);
                    Ws(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw new FormatException("thiếu ':' ở vị trí " + i);
                    // With a duplicate key the later value wins.
                    i++; d[k] = Val(s, ref i); Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    break;
                }
                if (i < s.Length && s[i] == '}') { i++; return d; }
                throw new FormatException("thiếu '}' ở vị trí " + i);
            }
            if (c == '[') {
                List<object> l = new List<object>();
                i++; Ws(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return l; }
                while (true) {
                    l.Add(Val(s, ref i)); Ws(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    break;
                }
                if (i < s.Length && s[i] == ']') { i++; return l; }
                throw new FormatException("thiếu ']' ở vị trí " + i);
            }
            if (c == '"') {
                StringBuilder b = new StringBuilder();
                i++;
                while (i < s.Length && s[i] != '"') {
                    // n, r, t, b and f map to control chars, u reads four hex digits, and any
                    // other escaped char is kept as is, e.g. \/ gives /.
                    if (s[i] == '\\' && i + 1 < s.Length) {
                        char e = s[i + 1]; i += 2;
                        if (e == 'n') b.Append('\n'); else if (e == 'r') b.Append('\r'); else if (e == 't') b.Append('\t');
                        else if (e == 'b') b.Append('\b'); else if (e == 'f') b.Append('\f');
                        else if (e == 'u' && i + 4 <= s.Length) { b.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CI)); i += 4; }
                        else b.Append(e);
                    } else b.Append(s[i++]);
                }
                i++; return b.ToString();
            }
            if (s.Length - i >= 4 && s.Substring(i, 4) == "true") { i += 4; return true; }
            if (s.Length - i >= 5 && s.Substring(i, 5) == "false") { i += 5; return false; }
            if (s.Length - i >= 4 && s.Substring(i, 4) == "null") { i += 4; return null; }
            // Takes the longest run of sign, digit, dot and exponent chars and lets double.Parse
            // check it, e.g. "-1.5e3" gives -1500.
            int j = i;
            while (j < s.Length && "+-0123456789.eE".IndexOf(s[j]) >= 0) j++;
            if (j == i) throw new FormatException("ký tự lạ '" + c + "' ở vị trí " + i);
            double dv = double.Parse(s.Substring(i, j - i), NumberStyles.Float, CI);
            i = j; return dv;
        }

        // ép kiểu theo kiểu mục tiêu (json map → class). Null + kiểu giá trị = mặc định runtime.
        static object To(Type t, object v) {
            // Null gives the default for value types (0 for double) and null for reference types.
            if (v == null) { if (t.IsValueType) return Activator.CreateInstance(t); return t == typeof(double) ? (object)double.NaN : null; }
            if (t == typeof(object)) return v;
            if (t == typeof(string)) return Convert.ToString(v, CI);
            if (t == typeof(double)) return Convert.ToDouble(v, CI);
            // Integers are rounded from the double, e.g. 2.6 gives 3; a bool accepts true/false or
            // any nonzero number.
            if (t == typeof(int)) return (int)Math.Round(Convert.ToDouble(v, CI));
            if (t == typeof(long)) return (long)Math.Round(Convert.ToDouble(v, CI));
            if (t == typeof(bool)) return v is bool ? (bool)v : Convert.ToDouble(v, CI) != 0;
            if (t == typeof(float)) return (float)Convert.ToDouble(v, CI);
            List<object> l = v as List<object>;
            // Arrays and List<T> convert element by element; a value that isn't a list gives an
            // empty array or list.
            if (t.IsArray) {
                Type et = t.GetElementType();
                if (l == null) return Array.CreateInstance(et, 0);
                Array a = Array.CreateInstance(et, l.Count);
                for (int i = 0; i < l.Count; i++) a.SetValue(To(et, l[i]), i);
                return a;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) {
                Type et = t.GetGenericArguments()[0];
                IList a = (IList)Activator.CreateInstance(t);
                if (l != null) foreach (object o in l) a.Add(To(et, o));
                return a;
            }
            Dictionary<string, object> d = v as Dictionary<string, object>;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>) && t.GetGenericArguments()[0] == typeof(string)) {
                Type et = t.GetGenericArguments()[1];
                IDictionary a = (IDictionary)Activator.CreateInstance(t);
                if (d != null) foreach (KeyValuePair<string, object> kv in d) a[kv.Key] = To(et, kv.Value);
                return a;
            }
            // Any other type needs a parameterless constructor; a value that isn't a map leaves it
            // at its defaults.
            object r = Activator.CreateInstance(t);
            if (d == null) return r;
            HashSet<string> known = new HashSet<string>();   // key nhận ra vào field, key lạ vào More
            foreach (FieldInfo fi in Fields(t)) {
                known.Add(fi.Name);
                object fv;
                if (!d.TryGetValue(fi.Name, out fv)) continue;   // thiếu key = giữ mặc định
                // A field that fails to convert keeps its default instead of failing the load.
                try { fi.SetValue(r, To(fi.FieldType, fv)); } catch { }
            }
            // For MbMore types, keys that don't match a field are stored raw in More so Write can
            // emit them again.
            if (r is MbMore) foreach (KeyValuePair<string, object> kv in d) {
                if (known.Contains(kv.Key)) continue;
                MbMore me = (MbMore)r; if (me.More == null) me.More = new Dictionary<string, object>();
                me.More[kv.Key] = kv.Value;
            }
            return r;
        }
    }
}
