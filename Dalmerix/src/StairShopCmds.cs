/*
 * Turns an architectural stair, picked in the drawing, into a structural stair item in the
 * project. ArchSpec follows the entity's "VNM_VIEW" xdata key into the "VNM_VIEWS" named
 * dictionary and, for a "THANG" record, returns the first quoted string of its text. ParseSpec
 * maps that "name=value;..." text onto StairP fields by reflection. KCTB then copies the fields
 * into a new or existing item, raises the landing-beam height if needed, saves, syncs blocks,
 * refreshes already drawn details of an updated item, reports a summary and optionally draws the
 * detail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TorvoLia
{
    public class StairShopCmds
    {
        // ─── KCTB — THANG BỘ KẾT CẤU TỪ CẦU THANG KIẾN TRÚC ───
        [CommandMethod("KCTB")]
        public void KCTB()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            var db = doc.Database;
            var ed = doc.Editor;
            try
            {
                // Everything below runs inside this scope, so it is disposed on every return path,
                // including the early ones.
                using (Ctx.BodyMode(true))
                {
                    var er = ed.GetEntity("\nChọn cầu thang kiến trúc (vẽ bằng THANG hoặc MBTD): ");
                    if (er.Status != PromptStatus.OK) return;
                    // Null means some link was missing: no xdata, no registry entry, a record type
                    // other than "THANG", or no quoted string.
                    string spec = ArchSpec(db, er.ObjectId);
                    if (spec == null)
                    {
                        ed.WriteMessage("\nĐối tượng không thuộc cầu thang vẽ bằng lệnh THANG / MBTD (không có liên kết thang).");
                        return;
                    }
                    var p = ParseSpec(spec);

                    // The snapshot and settings string are taken before any change so Cmds.Changed
                    // can later compare the updated item against them.
                    var prj = Cmds.Open(db);
                    var snap = Cmds.Snapshot(prj);
                    string settingSnap = Cmds.SnapSettings(prj);
                    string sugg = prj.NextName("thang");
                    var nr = ed.GetString(new PromptStringOptions(
                        "\nTên thang bộ kết cấu <" + sugg +
                        "> (tên đã có: cập nhật hình học thang đó, giữ thép): ")
                    { AllowSpaces = false });
                    if (nr.Status != PromptStatus.OK) return;
                    string nm = Acad.SafeName(nr.StringResult);
                    // A blank or fully stripped name falls back to the suggested "thang" name.
                    if (nm == "") nm = sugg;

                    var it = prj.Find(nm);
                    bool isNew = (it == null);
                    // A name that already belongs to another item type stops the command before
                    // anything is modified.
                    if (!isNew && it.Type != "thang")
                    { ed.WriteMessage("\nĐã có cấu kiện {0} không phải thang bộ.", nm); return; }
                    if (isNew) { it = Project.NewItem("thang", nm); prj.Items.Add(it); }

                    // isNew is passed on, so new and existing items may be filled differently (the
                    // prompt says existing ones keep their reinforcement).
                    StairShop.FromP(it.P, p, isNew);
                    prj.Sel = it.Id;

                    double needHd = StairShop.NeedHd(it.P);
                    double oldHd = it.P["hd"];
                    string hdNote = "";
                    // hd is only ever raised, never lowered; e.g. old 300 and need 350 sets 350
                    // and adds a note, while old 400 and need 350 keeps 400 with no note.
                    if (oldHd < needHd)
                    {
                        it.P["hd"] = needHd;
                        hdNote = " Dầm chiếu nghỉ / chiếu tới cao " + Calc.I(oldHd) + " → " + Calc.I(needHd) +
                                 " (đỡ được đáy bản thang ở chỗ nối).";
                    }
                    // Saved before block sync; a sync failure is only logged and does not undo the
                    // save.
                    Storage.Save(db, prj);
                    try { Acad.SyncBlocks(db, prj); } catch (System.Exception e) { RibbonUi.Log("KCTB block: " + e.Message); }

                    // Only an updated item is compared with the snapshot, and only changed items
                    // trigger a redraw of details and tables.
                    if (!isNew)
                    {
                        var ch = Cmds.Changed(prj, snap, settingSnap);
                        if (ch.Count > 0)
                        {
                            int rd = Cmds.RefreshDrawn(db, prj, ch, true, true);
                            if (rd > 0) ed.WriteMessage("\nĐã tự cập nhật {0} chi tiết / bảng thống kê theo thang mới.", rd);
                        }
                    }
                    var s = p.Checked(new List<string>());
                    // The turn text is added only for kinds 2 to 5, and an even step count is
                    // shown plus one (18 shows 19, 17 stays 17).
                    ed.WriteMessage("\n{0} thang bộ {1}: {2}{3}, cao tầng {4}, {5} bậc, vế rộng {6}, bản dày {7}. Sửa thép, dầm chiếu nghỉ: QLTB; vẽ chi tiết: CTTB.",
                        isNew ? "Đã tạo" : "Đã cập nhật", nm, StairP.Kinds[s.Kind],
                        (s.Kind >= 2 && s.Kind <= 5 ? " (" + StairP.Turns[s.Turn].ToLower(CultureInfo.CurrentCulture) + ")" : ""),
                        s.H.ToString("0", CultureInfo.InvariantCulture), (s.N % 2 == 0 ? s.N + 1 : s.N),
                        s.W.ToString("0", CultureInfo.InvariantCulture), it.P["t"].ToString("0", CultureInfo.InvariantCulture));
                    if (hdNote != "") ed.WriteMessage("\n" + hdNote.Trim());
                    var warns = Calc.Warnings(it);
                    if (warns.Count > 0) ed.WriteMessage("\nLưu ý: " + string.Join("; ", warns) + ".");

                    // AllowNone lets Enter skip drawing; the picked UCS point is converted to
                    // world coordinates before drawing.
                    var pr = ed.GetPoint(new PromptPointOptions(
                        "\nGóc trên trái đặt chi tiết kết cấu thang " + nm + " <Enter: không vẽ>: ")
                    { AllowNone = true });
                    if (pr.Status == PromptStatus.OK)
                    {
                        Cmds.DrawDetail(db, prj, it, pr.Value.TransformBy(ed.CurrentUserCoordinateSystem));
                        ed.WriteMessage("\nĐã vẽ chi tiết thang bộ {0}.", nm);
                    }
                }
            }
            catch (System.Exception e)
            { ed.WriteMessage("\nLỗi " + "KCTB" + ": " + e.Message); RibbonUi.Log("KCTB: " + e); }
        }

        /// <summary>
        /// Each lookup step returns null on failure; the first group-code 1000 xdata value is the
        /// key into the "VNM_VIEWS" dictionary.
        /// </summary>
        internal static string ArchSpec(Database db, ObjectId id)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ent = tr.GetObject(id, OpenMode.ForRead) as Entity; if (ent == null) return null;
                var xd = ent.GetXDataForApplication("VNM_VIEW"); if (xd == null) return null;
                string ver = null;
                foreach (TypedValue tv in xd)
                    if (tv.TypeCode == 1000) { ver = Convert.ToString(tv.Value); break; }
                if (string.IsNullOrEmpty(ver)) return null;
                var ns = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (!ns.Contains("VNM_VIEWS")) return null;
                var reg = (DBDictionary)tr.GetObject(ns.GetAt("VNM_VIEWS"), OpenMode.ForRead);
                if (!reg.Contains(ver)) return null;
                var rec = tr.GetObject(reg.GetAt(ver), OpenMode.ForRead) as Xrecord;
                if (rec == null || rec.Data == null) return null;
                string typ = null; var sb = new StringBuilder();
                foreach (TypedValue tv in rec.Data)
                {
                    // Group code 1 holds the record type; all code 300 values are appended in
                    // order into one text before the quoted spec is pulled out.
                    if (tv.TypeCode == 1) typ = Convert.ToString(tv.Value);
                    else if (tv.TypeCode == 300) sb.Append(Convert.ToString(tv.Value));
                }
                // Commit is reached only on success; early returns dispose the read-only
                // transaction without committing.
                tr.Commit();
                return typ == "THANG" ? FirstString(sb.ToString()) : null;
            }
        }

        // thông số thang trong chuỗi VIEWSPEC ("THANG";"Q="350;..." → "Q=350")
        internal static string FirstSpec(string s) { return FirstString(s); }

        // chuỗi đầu tiên trong ngoặc kép, bỏ ký tự thoát '\'
        private static string FirstString(string s)
        {
            // Returns the text between the first quote and the next unescaped quote, with each
            // backslash dropping out and keeping the character after it; e.g. x"a\"b"c gives a"b,
            // and text with no closing quote gives null.
            int q = s.IndexOf('"'); if (q < 0) return null;
            var sb = new StringBuilder();
            for (int i = q + 1; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length) { sb.Append(s[++i]); continue; }
                if (c == '"') return sb.ToString();
                sb.Append(c);
            }
            return null;
        }

        // "Q=350;HDL=350..." → StairP (gán theo tên trường)
        internal static StairP ParseSpec(string spec)
        {
            // Keys are matched case-sensitively against public StairP fields, and a later
            // duplicate key overwrites an earlier one.
            var p = new StairP();
            foreach (string kv in spec.Split(';'))
            {
                int e = kv.IndexOf('=');
                // Entries with no '=' or an empty key (starting with '=') are skipped.
                if (e <= 0) continue;
                FieldInfo f = typeof(StairP).GetField(kv.Substring(0, e).Trim());
                if (f == null) continue;
                string v = kv.Substring(e + 1).Trim();
                try
                {
                    // Ints are parsed as doubles and rounded ("17.6" gives 18); a bool is true
                    // only for "1" or "true"; any parse error is swallowed and the field keeps its
                    // default.
                    if (f.FieldType == typeof(int)) f.SetValue(p, (int)Math.Round(double.Parse(v, CultureInfo.InvariantCulture)));
                    else if (f.FieldType == typeof(double)) f.SetValue(p, double.Parse(v, CultureInfo.InvariantCulture));
                    else if (f.FieldType == typeof(bool)) f.SetValue(p, v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase));
                    else if (f.FieldType == typeof(string)) f.SetValue(p, v);
                } catch { }
            }
            return p;
        }
    }
}
