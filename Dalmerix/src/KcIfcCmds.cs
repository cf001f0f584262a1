/*
 * Exports the drawing's structural model to an IFC file from a save dialog (IFCKC), a command-line
 * prompt (-IFCKC) or the LISP function vnm-ifckc. All three routes reach Export, which opens the
 * drawing's project, stores it in Ctx.Prj, scans Model space and hands the instance list to
 * KcIfc.Export. Scan ties each block reference to a project item by its block name: first an exact
 * name, then beam, panel and linear prefixes whose suffix carries spans, panel size or length. The
 * commands print the returned text line by line, and the LISP functions return it as a string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace TorvoLia
{
    // Xuất mô hình kết cấu ra IFC. Dòng lệnh riêng (IFCKC).
    public class KcIfcCmds
    {
        /// <summary>
        /// Looked up on every access, so each command acts on whichever drawing is active at that
        /// moment.
        /// </summary>
        static Document Doc { get { return Application.DocumentManager.MdiActiveDocument; } }

        /// <summary>
        /// Used when parsing length suffixes, so a decimal point is read as '.' whatever the user's
        /// locale.
        /// </summary>
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        [CommandMethod("IFCKC")]
        public void Ifc()
        {
            var doc = Doc; var db = doc.Database; var ed = doc.Editor;
            // The default path is split so the dialog opens in its folder with its file name
            // filled in.
            var def = DefaultPath(db);
            var so = new PromptSaveFileOptions("\nLưu mô hình kết cấu IFC");
            so.Filter = "IFC (*.ifc)|*.ifc";
            so.InitialFileName = Path.GetFileName(def);
            so.InitialDirectory = Path.GetDirectoryName(def);
            var r = ed.GetFileNameForSave(so);
            // A cancelled dialog returns here without writing any file.
            if (r.Status != PromptStatus.OK) return;
            Report(ed, r.StringResult);
        }

        // -IFCKC: hỏi đường dẫn dòng lệnh (tiện chạy theo script).
        [CommandMethod("-IFCKC")]
        public void IfcScript()
        {
            var doc = Doc; var ed = doc.Editor;
            var def = DefaultPath(doc.Database);
            var p = ed.GetString(new PromptStringOptions("\nTệp IFC <" + def + ">: ") { AllowSpaces = true });
            if (p.Status != PromptStatus.OK) return;
            // Surrounding quotes are removed so a script can pass a quoted path with spaces, and
            // an empty answer (just Enter) falls back to the default.
            var path = p.StringResult.Trim().Trim('"');
            if (path == "") path = def;
            Report(ed, path);
        }

        [LispFunction("vnm-ifckc")]
        public object LispIfc(ResultBuffer args)
        {
            // When the check fails, null is returned to LISP and nothing is exported.
            if (!Lic.LispOk("vnm-ifckc")) return null;
            // Errors are not raised into LISP: the full exception is logged and the caller gets a
            // string beginning "LOI " followed by the message.
            try
            {
                // Only the first argument is used, converted to a string as the path; with no
                // arguments the default path is used.
                var a = args == null ? null : args.AsArray();
                var path = a != null && a.Length > 0
                    ? Convert.ToString(a[0].Value) : DefaultPath(Doc.Database);
                return Export(Doc.Database, path);
            }
            catch (System.Exception ex) { RibbonUi.Log("vnm-ifckc: " + ex); return "LOI " + ex.Message; }
        }

        // Chẩn đoán: liệt kê mật kiện.
        [LispFunction("vnm-ifckc-items")]
        public object LispItems(ResultBuffer args)
        {
            if (!Lic.LispOk("vnm-ifckc-items")) return null;
            // Returns the item count followed by space-separated name/type pairs, e.g. two items
            // give "2: A/x B/y".
            var prj = Cmds.Open(Doc.Database);
            return prj.Items.Count + ": " + string.Join(" ",
                prj.Items.Select(i => i.Name + "/" + i.Type).ToArray());
        }

        /// <summary>
        /// Export returns multi-line text, and each line becomes its own message; failures are
        /// shown and logged, not rethrown.
        /// </summary>
        static void Report(Editor ed, string path)
        {
            try
            {
                var r = Export(ed.Document.Database, path);
                foreach (var m in r.Split('\n')) ed.WriteMessage("\n" + m);
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nLỗi IFCKC: " + ex.Message);
                RibbonUi.Log("IFCKC: " + ex);
            }
        }

        // <tên bản vẽ> - KC.ifc cạnh file DWG (bản vẽ chưa lưu: trong Documents).
        static string DefaultPath(Database db)
        {
            // Example: an existing saved "Tower.dwg" gives "Tower - KC.ifc" in the same folder; an
            // unsaved drawing gives "Dalmerix - KC.ifc" in Documents.
            string dw = db.Filename;
            // Unsaved drawings, missing files and templates (.dwt) fall back to the Documents
            // folder with the fixed name "Dalmerix".
            bool named = !string.IsNullOrEmpty(dw) && File.Exists(dw)
                && !dw.EndsWith(".dwt", StringComparison.OrdinalIgnoreCase);
            string dir = named ? Path.GetDirectoryName(dw)
                : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string nm = named ? Path.GetFileNameWithoutExtension(dw) : "Dalmerix";
            return Path.Combine(dir, nm + " - KC.ifc");
        }

        // Lõi xuất: mở dự án của bản vẽ, quét các khối rồi ghi tệp IFC.
        public static string Export(Database db, string path)
        {
            // The opened project is stored in Ctx.Prj before the scan and export run.
            var prj = Cmds.Open(db);
            Ctx.Prj = prj;
            return KcIfc.Export(prj, Scan(db, prj), path);
        }

        // Mọi khối Dalmerix_* trong Model space: mật kiện đơn lẻ, dầm theo nhịp (_S),
        // tấm theo kích thước (_P) và cấu kiện thẳng theo độ dài (_L).
        internal static List<KcInst> Scan(Database db, Project prj)
        {
            var insts = new List<KcInst>();
            // Khối định nghĩa "Dalmerix_<tên>" (mật kiện đơn lẻ) — khớp chính xác.
            var byBlock = new Dictionary<string, Mong>();
            // Beams, linear items and type "cocbt" are left out of exact matching. Keys are
            // upper-cased to match the upper-cased block names below, and when two items give the
            // same key, the later item replaces the earlier.
            foreach (var i in prj.Items.Where(i => !Defs.IsLinear(i.Type)
                && !Defs.IsBeam(i.Type) && i.Type != "cocbt"))
                byBlock[Acad.BlockName(i).ToUpperInvariant()] = i;
            // Longest names come first, so when one item's prefix also begins another's block
            // name, the longer, more specific name is tried first.
            var beams = prj.Items.Where(i => Defs.IsBeam(i.Type))
                .OrderByDescending(i => i.Name.Length).ToList();
            var panels = prj.Items.Where(i => Defs.IsPanel(i.Type))
                .OrderByDescending(i => i.Name.Length).ToList();
            var linears = prj.Items.Where(i => Defs.IsLinear(i.Type))
                .OrderByDescending(i => i.Name.Length).ToList();

            using (var tr = db.TransactionManager.StartTransaction())
            {
                var ms = Acad.ModelSpace(tr, db);
                foreach (ObjectId id in ms)
                {
                    // The DXF class name is checked before opening, so non-insert entities are
                    // never opened.
                    if (id.ObjectClass.DxfName != "INSERT") continue;
                    var br = tr.GetObject(id, OpenMode.ForRead) as BlockReference;
                    if (br == null || br.IsErased) continue;
                    var btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                    string block = btr.Name.ToUpperInvariant();
                    if (!block.StartsWith("DALMERIX_")) continue;
                    var inst = new KcInst
                    {
                        X = br.Position.X, Y = br.Position.Y,
                        Rot = br.Rotation,
                        Key = br.Handle.ToString()
                    };
                    // Khối bị lật (mirror) — xuất phản chiếu.
                    var sf = br.ScaleFactors;
                    // A negative product of X and Y scales means one axis is flipped. A Y flip
                    // equals an X flip plus a half turn, so it is stored as MirX with π added;
                    // e.g. scales (1,-1) at rotation 0 give MirX and Rot = π.
                    if (sf.X * sf.Y < 0)
                    {
                        inst.MirX = true;
                        if (sf.Y < 0) inst.Rot += Math.PI;
                    }
                    Mong it;
                    // An exact block match wins and gets its own copy of the item's parameters.
                    if (byBlock.TryGetValue(block, out it))
                    {
                        inst.It = it;
                        inst.P = new Dictionary<string, double>(it.P);
                        inst.Spans = "";
                        insts.Add(inst);
                        continue;
                    }
                    // Beams, then panels, then linears are tried; a prefix match whose suffix
                    // fails to parse moves on to the next candidate instead of ending the search.
                    bool done = false;
                    foreach (var b in beams)
                    {
                        string pre = ("DALMERIX_" + Acad.SafeName(b.Name) + "_S").ToUpperInvariant();
                        if (!block.StartsWith(pre)) continue;
                        // The text after "_S" holds the spans, and an empty result rejects this
                        // beam.
                        double[] sp = Acad.ParseBeamSpans(block.Substring(pre.Length));
                        if (sp.Length == 0) continue;
                        var w = Acad.WithSpans(b, sp);
                        inst.It = b;
                        inst.P = w.P;
                        inst.Spans = BeamCalc.SpansKey(sp);
                        insts.Add(inst);
                        done = true;
                        break;
                    }
                    if (done) continue;
                    foreach (var p in panels)
                    {
                        string pre = ("DALMERIX_" + Acad.SafeName(p.Name) + "_P").ToUpperInvariant();
                        if (!block.StartsWith(pre)) continue;
                        double ln, wi;
                        // The text after "_P" must yield length and width, or the next panel is
                        // tried.
                        if (!Acad.ParsePanel(block.Substring(pre.Length), out ln, out wi)) continue;
                        var w = Acad.WithPanel(p, ln, wi);
                        inst.It = p;
                        inst.P = w.P;
                        inst.L = ln; // kích thước thật
                        inst.W = wi;
                        inst.Spans = "";
                        insts.Add(inst);
                        done = true;
                        break;
                    }
                    if (done) continue;
                    foreach (var l in linears)
                    {
                        string pre = ("DALMERIX_" + Acad.SafeName(l.Name) + "_L").ToUpperInvariant();
                        if (!block.StartsWith(pre)) continue;
                        double len;
                        // The text after "_L" is the length, e.g. a suffix of "2500" gives len =
                        // 2500, which also overwrites "L" in this instance's copy of the
                        // parameters.
                        if (!double.TryParse(block.Substring(pre.Length),
                            NumberStyles.Float, IC, out len)) continue;
                        inst.It = l;
                        inst.P = new Dictionary<string, double>(l.P);
                        inst.P["L"] = len;
                        inst.L = len; // độ dài thật
                        inst.Spans = "";
                        insts.Add(inst);
                        // A DALMERIX_ block that matches no item is skipped without a message.
                        break;
                    }
                }
                // Nothing is modified; the commit only ends the read transaction.
                tr.Commit();
            }
            // Instances are listed in Model space enumeration order.
            return insts;
        }
    }
}
