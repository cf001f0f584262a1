/*
 * Implements the drawing commands and LISP functions that assign, show, find and list element IDs,
 * delegating the ID work itself to `Ids`. GANID, IDNHAN, DSID and vnm-id-assign all call
 * `Ids.Assign` with the stored label-on flag and label height, so they also refresh existing
 * labels. TIMID only searches with `Ids.Find` and then zooms to and selects each hit in turn. DSID
 * reads the elements and the `VNM_IDREG` registry into one Excel sheet. The LISP entry points are
 * gated by `Lic.LispOk` and return nil on refusal or error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace TorvoLia
{
    // Gán mã định danh cấu kiện (ID); nhãn ID nằm trên layer DALMERIX-ID, mặc định không in.
    public class IdCmds
    {
        /// <summary>
        /// Read on every access, so each command acts on whichever drawing is active when it runs
        /// rather than one captured earlier.
        /// </summary>
        static Document Doc { get { return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument; } }

        /// <summary>
        /// Assigns IDs using the drawing's current label switch, so labels are drawn only if they
        /// are already turned on; any exception is shown briefly and logged in full.
        /// </summary>
        [CommandMethod("GANID")]
        public void GanId()
        {
            Document doc = Doc; Database db = doc.Database; Editor ed = doc.Editor;
            try
            {
                // The stored flag is read first and passed to Assign, which therefore creates or
                // skips labels to match the current setting.
                bool on = Ids.LabelsOn(db);
                int[] c = Ids.Assign(db, on, Ids.LabelHeight(db));
                ed.WriteMessage("\n" + string.Format("ID cấu kiện: {0} cấu kiện, {1} ID mới / sửa.{2}",
                    c[0], c[1], on ? " Nhãn ID trên layer DALMERIX-ID (không in) — IDNHAN để tắt." : " Nhãn đang tắt — IDNHAN để bật."));
                ed.WriteMessage("\nĐoạn tường (TG…) nhận ID khi tính khối lượng (KLKT / DGKL). TIMID: tìm theo mã; DSID: danh sách ra Excel.");
            }
            catch (System.Exception ex) { ed.WriteMessage("\nLỗi GANID: " + ex.Message); RibbonUi.Log("GANID: " + ex.ToString()); }
        }

        /// <summary>
        /// Toggles the label switch; turning it on reruns Assign to draw labels, while turning it
        /// off deletes the labels but keeps the IDs stored on the elements.
        /// </summary>
        [CommandMethod("IDNHAN")]
        public void IdNhan()
        {
            Document doc = Doc; Database db = doc.Database; Editor ed = doc.Editor;
            bool nowOn = !Ids.LabelsOn(db);
            // The new state is saved before labels are drawn or cleared, so later GANID or DSID
            // runs reuse it.
            Ids.SetLabelsOn(db, nowOn);
            if (nowOn)
            {
                int[] c = Ids.Assign(db, true, Ids.LabelHeight(db));
                ed.WriteMessage("\nĐã BẬT nhãn ID (" + c[0] + " cấu kiện, layer DALMERIX-ID không in).");
            }
            else
            {
                int removed;
                // Label removal runs in its own transaction and only takes effect once that
                // transaction is committed.
                using (var tr = db.TransactionManager.StartTransaction()) { removed = Ids.ClearLabels(tr, db); tr.Commit(); }
                ed.WriteMessage("\nĐã TẮT nhãn ID (xóa " + removed + " nhãn; ID vẫn lưu trên cấu kiện).");
            }
        }

        /// <summary>
        /// Searches by ID, then zooms to and selects each matching object one at a time, pausing
        /// between them.
        /// </summary>
        [CommandMethod("TIMID")]
        public void TimId()
        {
            Document doc = Doc; Database db = doc.Database; Editor ed = doc.Editor;
            // With spaces disallowed, pressing space ends the input just as Enter does.
            var pso = new PromptStringOptions("\nMã ID cần tìm (vd T1-CD001, M1-03): "); pso.AllowSpaces = false;
            var r = ed.GetString(pso);
            if (r.Status != PromptStatus.OK || r.StringResult.Trim() == "") return;
            // An empty result from the lookup with true falls back to a second lookup with false,
            // whose distinct codes (sorted, at most 12) are offered as suggestions.
            var list = Ids.Find(db, r.StringResult, true);
            if (list.Count == 0)
            {
                var near = Ids.Find(db, r.StringResult, false).Select(h => h.Item2).Distinct()
                    .OrderBy(s => s).Take(12).ToList();
                ed.WriteMessage("\nKhông có cấu kiện mã " + r.StringResult.ToUpperInvariant() + "." +
                    (near.Count > 0 ? " Mã gần giống: " + string.Join(", ", near) : " (GANID để gắn ID; đoạn tường có ID sau khi tính khối lượng.)"));
                return;
            }
            ed.WriteMessage("\nTìm thấy " + list.Count + " đối tượng mã " + list[0].Item2 +
                (list.Count > 1 ? " (cùng cấu kiện ở nhiều bản vẽ)" : "") + ".");
            for (int i = 0; i < list.Count; i++)
            {
                Extents3d ex;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var ent = (Entity)tr.GetObject(list[i].Item1, OpenMode.ForRead);
                    // Some entities throw when asked for extents; those fall back to a zero-size
                    // box at the block insertion point, or at the origin for other entity types.
                    try { ex = ent.GeometricExtents; }
                    catch { var p = ent is BlockReference ? ((BlockReference)ent).Position : Point3d.Origin; ex = new Extents3d(p, p); }
                    tr.Commit();
                }
                ZoomTo(ed, ex);
                ed.SetImpliedSelection(new[] { list[i].Item1 });
                // The last hit ends the loop without a prompt. Enter returns None and moves on
                // like Tiep; Esc or Xong stops early.
                if (i == list.Count - 1) break;
                var pr = ed.GetKeywords(new PromptKeywordOptions("\nĐối tượng " + (i + 1) + "/" + list.Count + " — [Tiep/Xong] <Tiep>: ", "Tiep Xong") { AllowNone = true });
                if (pr.Status == PromptStatus.Cancel) break;
                if (pr.Status == PromptStatus.OK && pr.StringResult == "Xong") break;
            }
        }

        // Phóng vùng nhìn quanh đối tượng (lề tối thiểu 4000 đơn vị).
        static void ZoomTo(Editor ed, Extents3d ex)
        {
            using (var v = ed.GetCurrentView())
            {
                // Worked example: a 1000 x 200 object gives margin max(3000, 4000) = 4000, so the
                // height is 4200; at aspect 2 the width is 8400, which already covers 1000 + 4000.
                double dx = ex.MaxPoint.X - ex.MinPoint.X, dy = ex.MaxPoint.Y - ex.MinPoint.Y;
                double margin = System.Math.Max(System.Math.Max(dx, dy) * 3.0, 4000.0);
                // The current width-to-height ratio is kept; the 1e-9 floor avoids dividing by a
                // zero height.
                double vis = v.Width / System.Math.Max(v.Height, 1e-9);
                v.CenterPoint = new Point2d((ex.MinPoint.X + ex.MaxPoint.X) / 2.0, (ex.MinPoint.Y + ex.MaxPoint.Y) / 2.0);
                v.Height = dy + margin;
                v.Width = v.Height * vis;
                // When the width from the ratio is too narrow, the width is enlarged and the
                // height follows. For a 5000 x 100 object at aspect 0.5: margin 15000, height
                // 15100, width 7550 < 20000, so the width becomes 20000 and the height 40000.
                if (v.Width < dx + margin) { v.Width = dx + margin; v.Height = v.Width / vis; }
                ed.SetCurrentView(v);
            }
        }

        /// <summary>
        /// Exports one row per ID to an .xlsx file: first element IDs grouped from `Ids.Collect`,
        /// then the registry entries from the `VNM_IDREG` Xrecord.
        /// </summary>
        [CommandMethod("DSID")]
        public void DsId()
        {
            Document doc = Doc; Database db = doc.Database; Editor ed = doc.Editor;
            try
            {
                // IDs are assigned first so that the rows collected below include elements that
                // have no ID yet.
                Ids.Assign(db, Ids.LabelsOn(db), Ids.LabelHeight(db));
                Project proj = Storage.Load(db, true);
                List<Ids.El> rows; List<Ids.Ctx> ctxs; Dictionary<string, string> reg;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    ctxs = Ids.Contexts(tr, db, proj);
                    rows = Ids.Collect(tr, db, proj, ctxs);
                    var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                    reg = new Dictionary<string, string>();
                    if (nod.Contains("VNM_IDREG"))
                    {
                        var xr = (Xrecord)tr.GetObject(nod.GetAt("VNM_IDREG"), OpenMode.ForRead);
                        if (xr.Data != null)
                        {
                            var args = xr.Data.AsArray();
                            // The Xrecord holds alternating key/value strings; an unpaired
                            // trailing value is ignored, and a repeated key keeps its last value.
                            for (int i = 0; i + 1 < args.Length; i += 2) reg[(string)args[i].Value] = (string)args[i + 1].Value;
                        }
                    }
                    tr.Commit();
                }
                string dir = Cmds.ExportDir(db, proj);
                // The default file name is the drawing name plus `_DanhSachID.xlsx` in the project
                // export folder; an unsaved drawing with a null Filename uses `BanVe`.
                string def = System.IO.Path.Combine(dir, Cmds.SafeFile(System.IO.Path.GetFileNameWithoutExtension(db.Filename ?? "BanVe")) + "_DanhSachID.xlsx");
                string outPath;
                // In script mode the path is read from the command line, with surrounding quotes
                // removed and an empty answer meaning the default; otherwise a save dialog is
                // shown, and cancelling either one ends the command.
                if (Cmds.ScriptMode())
                {
                    var pso = new PromptStringOptions("\nTên file Excel <" + def + ">: "); pso.AllowSpaces = true;
                    var fr = ed.GetString(pso);
                    if (fr.Status != PromptStatus.OK) return;
                    outPath = fr.StringResult.Trim().Trim('"');
                    if (outPath == "") outPath = def;
                }
                else using (var dlg = new System.Windows.Forms.SaveFileDialog())
                {
                    dlg.Filter = "Excel (*.xlsx)|*.xlsx";
                    dlg.FileName = System.IO.Path.GetFileName(def);
                    dlg.InitialDirectory = System.IO.Path.GetDirectoryName(def);
                    dlg.Title = Brand.Title("Lưu danh sách ID cấu kiện");
                    if (UiCmds.ShowDlg(dlg) != System.Windows.Forms.DialogResult.OK) return;
                    outPath = dlg.FileName;
                }
                var sh = new XSheet();
                sh.Name = "Danh sách ID";
                // Seven widths for columns A to G, matching the seven cells in the header and data
                // rows.
                sh.Cols = new[] { 6d, 16, 22, 34, 8, 44, 6 };
                sh.Freeze = 4;
                // `Add` returns the row number used to build the A:G merge ranges for the two
                // title rows.
                int r1 = sh.Add(new[] { Xlsx.V("", 6) });
                sh.Merges.Add("A" + r1 + ":G" + r1);
                int r2 = sh.Add(new[] { Xlsx.V("Bản vẽ: " + System.IO.Path.GetFileName(db.Filename ?? "") + " — xuất lúc " + System.DateTime.Now.ToString("dd/MM/yyyy HH:mm"), 13) });
                sh.Merges.Add("A" + r2 + ":G" + r2);
                sh.Add(new XC[0]);
                sh.Add(new[] { "STT", "ID", "Loại", "Cấu kiện / ghi chú", "Tầng", "Có trên bản vẽ", "Số lần" }.Select(v => Xlsx.V(v, 2)).ToArray());
                int stt = 0;
                // Elements without an ID are skipped. The rest are grouped case-insensitively by
                // ID and ordered by the first member's Code, then Kc, then Kind, then the ID text.
                foreach (var grp in rows.Where(e => e.Cur != "").GroupBy(e => e.Cur, StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => g.First().Code).ThenBy(g => g.First().Kc).ThenBy(g => g.First().Kind).ThenBy(g => g.Key, StringComparer.Ordinal))
                {
                    var e0 = grp.First();
                    // Kc elements get a fixed type label; others use the `KindName` lookup and
                    // fall back to the raw Kind code.
                    string kind = e0.Kc ? "Kết cấu" : (Ids.KindName.TryGetValue(e0.Kind, out var kn) ? kn : e0.Kind);
                    // Lists each distinct context name where the ID occurs, or a placeholder for
                    // elements with no context; the last column counts the elements sharing the
                    // ID.
                    string where = string.Join("; ", grp.Select(e => e.C != null ? e.C.Name : "(ngoài bản vẽ)").Distinct());
                    sh.Add(new[] { Xlsx.V(++stt, 5), Xlsx.V(grp.Key, 1), Xlsx.V(kind, 1), Xlsx.V(e0.Info, 1), Xlsx.V(e0.Code, 10), Xlsx.V(where, 1), Xlsx.V(grp.Count(), 5) });
                }
                // Registry rows follow the element rows and are sorted by ID value. Their floor
                // column is the key text before its first '|', and their numbering continues from
                // the element rows.
                foreach (var kv in reg.OrderBy(kv => kv.Value, StringComparer.Ordinal))
                {
                    string floorKey = kv.Key.Substring(0, kv.Key.IndexOf('|'));
                    sh.Add(new[] { Xlsx.V(++stt, 5), Xlsx.V(kv.Value, 1), Xlsx.V(Ids.KindName["TG"], 1), Xlsx.V("", 1), Xlsx.V(floorKey, 10), Xlsx.V("", 1), Xlsx.V("", 1) });
                }
                sh.Add(new XC[0]);
                sh.Add(new[] { Xlsx.V("", 9) });
                // The target folder is created first; a save failure is reported with a hint that
                // the file may be open in Excel, and the command ends.
                try { System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(outPath)); Xlsx.Save(outPath, new[] { sh }); }
                catch (System.Exception ex) { ed.WriteMessage("\nKhông ghi được file: {0}. File có đang mở trong Excel không?", ex.Message); return; }
                ed.WriteMessage("\nĐã xuất {0} ID: {1}", stt, outPath);
                // The file is opened with its associated program only outside script mode, and any
                // failure to open it is ignored.
                if (!Cmds.ScriptMode()) try { System.Diagnostics.Process.Start(outPath); } catch { }
            }
            catch (System.Exception ex) { ed.WriteMessage("\nLỗi DSID: " + ex.Message); RibbonUi.Log("DSID: " + ex.ToString()); }
        }

        // ---------------- Hàm LISP ----------------

        // (vnm-id-assign) -> số cấu kiện.
        [LispFunction("vnm-id-assign")]
        public object LispAssign(ResultBuffer args)
        {
            // A refused license check returns nil to LISP without running anything.
            if (!Lic.LispOk("vnm-id-assign")) return null;
            // Returns the first entry of the array from `Assign` as a LISP integer.
            try { Database db = Doc.Database; int[] c = Ids.Assign(db, Ids.LabelsOn(db), Ids.LabelHeight(db)); return c[0]; }
            catch (System.Exception ex) { RibbonUi.Log("vnm-id-assign: " + ex.ToString()); return null; }
        }

        // (vnm-id-pieces '((x y z) ...)) -> danh sách ID của một đoạn tường.
        [LispFunction("vnm-id-pieces")]
        public object LispPieces(ResultBuffer args)
        {
            if (!Lic.LispOk("vnm-id-pieces")) return null;
            try
            {
                var pl = new List<double[]>();
                // Points are taken first as Point3d values placed directly in the argument buffer.
                if (args == null) return null;
                foreach (TypedValue a in args)
                {
                    if (a.Value is Point3d) { var p = (Point3d)a.Value; pl.Add(new[] { p.X, p.Y, p.Z }); }
                }
                // If no direct points are found, the first argument is read as a nested list whose
                // items must each hold at least three numbers; any shorter or non-list item makes
                // the whole call return nil.
                if (pl.Count == 0)
                { // danh sách điểm lồng nhau
                    var tree = KtXlsx.Tree(args);
                    var top = tree.Count > 0 ? tree[0] as List<object> : null;
                    if (top == null) return null;
                    foreach (var v in top)
                    {
                        var pt = v as List<object>;
                        if (pt == null || pt.Count < 3) return null;
                        pl.Add(new[] {
                            System.Convert.ToDouble(pt[0], System.Globalization.CultureInfo.InvariantCulture),
                            System.Convert.ToDouble(pt[1], System.Globalization.CultureInfo.InvariantCulture),
                            System.Convert.ToDouble(pt[2], System.Globalization.CultureInfo.InvariantCulture) });
                    }
                }
                // Each ID string from `Ids.Pieces` becomes one text item in the returned LISP
                // list.
                var ids = Ids.Pieces(Doc.Database, pl);
                var rb = new ResultBuffer();
                foreach (string s in ids) rb.Add(new TypedValue((int)LispDataType.Text, s));
                return rb;
            }
            catch (System.Exception ex) { RibbonUi.Log("vnm-id-pieces: " + ex.ToString()); return null; }
        }
    }
}
