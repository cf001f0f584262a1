// Part of the plain stand-in for AutoCAD: the Editor. Prompts print their message and take the next input line
// (see README.md "Stand-ins"); messages go to standard output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.CommandLine;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// Answers prompts by printing each message and reading the next input line through Host, not
    /// from an interactive screen. Ask is the common reader: it trims the answer, echoes it and
    /// turns *Cancel* or ended input into a Cancel status. Entities are named by hex handle or L,
    /// and are found through a model-space walk in an open-close transaction. The selection made
    /// before a command is held in implied, and the UsePickSet path empties it once it is used.
    /// </summary>
    public sealed class Editor
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        ObjectId[] implied = new ObjectId[0];

        internal Editor(Document doc) { Document = doc; CurrentUserCoordinateSystem = Matrix3d.Identity; }

        public Document Document { get; private set; }
        public Matrix3d CurrentUserCoordinateSystem { get; set; }

        public void WriteMessage(string message) { Output.Write(message); }
        public void WriteMessage(string message, params object[] parameter) { Output.Write(string.Format(message, parameter)); }

        /// <summary>
        /// Both bodies are empty here, unlike AutoCAD, where Regen regenerates the drawing display
        /// and UpdateScreen refreshes the graphics screen.
        /// </summary>
        public void Regen() { }
        public void UpdateScreen() { }

        public ViewTableRecord GetCurrentView()
        {
            // Only the center, height and width are filled from Host.View, unlike AutoCAD, which
            // also fills the view direction, target and twist of the current view.
            var v = new ViewTableRecord();
            v.CenterPoint = Host.View.Center; v.Height = Host.View.Height; v.Width = Host.View.Width;
            return v;
        }
        public void SetCurrentView(ViewTableRecord value) { Host.View = new Host.ViewState(value.CenterPoint, value.Height, value.Width); }

        // The dialog stays as it is: the picks are answered from the input lines.
        public EditorUserInteraction StartUserInteraction(Control modalForm) { return new EditorUserInteraction(); }

        // ---------- reading answers ----------

        // Prints the prompt and reads one answer; false on *Cancel*, or when the input has run out.
        static bool Ask(string message, out string s)
        {
            Output.Write(message ?? "");
            s = Host.Read();
            if (s == null || Host.IsCancel(s)) { Output.Write("*Cancel*"); Host.Cancelled = true; s = null; return false; }
            s = s.Trim();
            Output.Write(s);
            return true;
        }

        static void Say(string s) { Output.Write("\n" + s); }

        // "x,y[,z]", or "@dx,dy[,dz]" from the last point.
        static bool ParsePoint(string s, out Point3d p)
        {
            p = Point3d.Origin;
            bool rel = s.StartsWith("@");
            string[] a = (rel ? s.Substring(1) : s).Split(',');
            if (a.Length < 2 || a.Length > 3) return false;
            double[] v = new double[3];
            for (int i = 0; i < a.Length; i++)
                if (!double.TryParse(a[i].Trim(), NumberStyles.Float, IC, out v[i])) return false;
            p = new Point3d(v[0], v[1], v[2]);
            if (rel) { var l = (Point3d)SysVars.Get("LASTPOINT"); p = new Point3d(l.X + p.X, l.Y + p.Y, l.Z + p.Z); }
            return true;
        }

        static bool ParseDouble(string s, out double d) { return double.TryParse(s, NumberStyles.Float, IC, out d); }

        static PromptPointResult Point(string message, KeywordCollection kws, bool allowNone)
        {
            string s;
            while (true)
            {
                if (!Ask(message, out s)) return new PromptPointResult(PromptStatus.Cancel, "", Point3d.Origin);
                if (s.Length == 0) { if (allowNone) return new PromptPointResult(PromptStatus.None, "", Point3d.Origin); }
                else
                {
                    Point3d p;
                    string k = kws == null ? null : kws.Match(s);
                    if (k != null) return new PromptPointResult(PromptStatus.Keyword, k, Point3d.Origin);
                    if (ParsePoint(s, out p)) { SysVars.Put("LASTPOINT", p); return new PromptPointResult(PromptStatus.OK, "", p); }
                }
                Say("Point or option keyword required.");
            }
        }

        // ---------- prompts ----------

        public PromptPointResult GetPoint(string message) { return GetPoint(new PromptPointOptions(message)); }
        public PromptPointResult GetPoint(PromptPointOptions options) { return Point(options.Message, options.Keywords, options.AllowNone); }
        /// <summary>
        /// The base point is ignored and no keywords or Enter are accepted, unlike AutoCAD, which
        /// drags a rectangle from basePoint to the corner being picked.
        /// </summary>
        public PromptPointResult GetCorner(string message, Point3d basePoint) { return Point(message, null, false); }

        public PromptResult GetString(PromptStringOptions options)
        {
            string s;
            if (!Ask(options.Message, out s)) return new PromptResult(PromptStatus.Cancel, "");
            return new PromptResult(PromptStatus.OK, s);
        }

        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            string s;
            while (true)
            {
                if (!Ask(options.Message, out s)) return new PromptResult(PromptStatus.Cancel, "");
                if (s.Length == 0) { if (options.AllowNone) return new PromptResult(PromptStatus.None, ""); }
                else
                {
                    string k = options.Keywords.Match(s);
                    if (k != null) return new PromptResult(PromptStatus.OK, k);
                }
                Say("Invalid option keyword.");
            }
        }

        public PromptIntegerResult GetInteger(PromptIntegerOptions o)
        {
            string s;
            while (true)
            {
                if (!Ask(o.Message, out s)) return new PromptIntegerResult(PromptStatus.Cancel, "", 0);
                if (s.Length == 0)
                {
                    if (o.UseDefaultValue) return new PromptIntegerResult(PromptStatus.OK, "", o.DefaultValue);
                    if (o.AllowNone) return new PromptIntegerResult(PromptStatus.None, "", 0);
                    Say("Requires an integer value."); continue;
                }
                string k = o.Keywords.Match(s);
                if (k != null) return new PromptIntegerResult(PromptStatus.Keyword, k, 0);
                int v;
                if (!int.TryParse(s, NumberStyles.Integer, IC, out v)) { Say("Requires an integer value."); continue; }
                string bad = Check(v, o);
                if (bad == null && (v < o.LowerLimit || v > o.UpperLimit)) bad = "Requires an integer between " + o.LowerLimit + " and " + o.UpperLimit + ".";
                if (bad != null) { Say(bad); continue; }
                return new PromptIntegerResult(PromptStatus.OK, "", v);
            }
        }

        static string Check(double v, PromptNumericalOptions o)
        {
            if (!o.AllowNegative && v < 0) return "Value must be positive.";
            if (!o.AllowZero && v == 0) return "Value must be nonzero.";
            return null;
        }

        static PromptDoubleResult Number(PromptNumericalOptions o, double def)
        {
            string s;
            while (true)
            {
                if (!Ask(o.Message, out s)) return new PromptDoubleResult(PromptStatus.Cancel, "", 0);
                if (s.Length == 0)
                {
                    if (o.UseDefaultValue) return new PromptDoubleResult(PromptStatus.OK, "", def);
                    if (o.AllowNone) return new PromptDoubleResult(PromptStatus.None, "", 0);
                    Say("Requires numeric value."); continue;
                }
                string k = o.Keywords.Match(s);
                if (k != null) return new PromptDoubleResult(PromptStatus.Keyword, k, 0);
                double v;
                if (!ParseDouble(s, out v)) { Say("Requires numeric value."); continue; }
                string bad = Check(v, o);
                if (bad != null) { Say(bad); continue; }
                return new PromptDoubleResult(PromptStatus.OK, "", v);
            }
        }

        public PromptDoubleResult GetDouble(PromptDoubleOptions options) { return Number(options, options.DefaultValue); }
        public PromptDoubleResult GetDistance(PromptDistanceOptions options) { return Number(options, options.DefaultValue); }

        // An entity by its handle (hex, as LIST prints it) or L for the last one drawn.
        public PromptEntityResult GetEntity(string message) { return GetEntity(new PromptEntityOptions(message)); }
        public PromptEntityResult GetEntity(PromptEntityOptions o)
        {
            string s;
            while (true)
            {
                if (!Ask(o.Message, out s)) return new PromptEntityResult(PromptStatus.Cancel, "", ObjectId.Null);
                if (s.Length == 0) return new PromptEntityResult(o.AllowNone ? PromptStatus.None : PromptStatus.Error, "", ObjectId.Null);
                string k = o.Keywords.Match(s);
                if (k != null) return new PromptEntityResult(PromptStatus.Keyword, k, ObjectId.Null);
                ObjectId id = Find(s);
                if (id.IsNull) { Say("*Invalid selection*"); continue; }
                if (o.Allowed.Count > 0 && !Allowed(id, o))
                {
                    Output.Write(o.RejectMessage ?? "\nSelected entity is not of the allowed type."); continue;
                }
                return new PromptEntityResult(PromptStatus.OK, "", id);
            }
        }

        static bool Allowed(ObjectId id, PromptEntityOptions o)
        {
            Type t = id.GetObject(OpenMode.ForRead).GetType();
            foreach (var a in o.Allowed) if (a.Value ? t == a.Key : a.Key.IsAssignableFrom(t)) return true;
            return false;
        }

        // A model-space entity: "L" is the last one, anything else a hex handle.
        ObjectId Find(string s)
        {
            List<ObjectId> all = Space(null);
            if (string.Equals(s, "L", StringComparison.OrdinalIgnoreCase)) return all.Count > 0 ? all[all.Count - 1] : ObjectId.Null;
            long h;
            if (!long.TryParse(s, NumberStyles.HexNumber, IC, out h)) return ObjectId.Null;
            foreach (ObjectId id in all) if (id.Handle.Value == h) return id;
            return ObjectId.Null;
        }

        // The live entities of model space (in drawing order) that pass the filter.
        List<ObjectId> Space(SelectionFilter filter)
        {
            var r = new List<ObjectId>();
            Database db = Document.Database;
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    if (id.IsErased) continue;
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e != null && (filter == null || filter.Matches(e))) r.Add(id);
                }
            }
            return r;
        }

        PromptSelectionResult Selection(List<ObjectId> ids)
        {
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new IdSelectionSet(ids));
        }

        // "ALL", or handles separated by spaces or commas (L = the last entity); Enter selects nothing.
        // A command with UsePickSet takes the objects selected before it instead.
        public PromptSelectionResult GetSelection() { return GetSelection((SelectionFilter)null); }
        public PromptSelectionResult GetSelection(SelectionFilter filter)
        {
            if (Host.UsePickSet && implied.Length > 0)
            {
                var pre = Filtered(implied, filter);
                SetImpliedSelection(new ObjectId[0]);
                if (pre.Count > 0) return Selection(pre);
            }
            string s;
            if (!Ask("\nSelect objects: ", out s)) return new PromptSelectionResult(PromptStatus.Cancel, null);
            List<ObjectId> ids;
            if (string.Equals(s, "ALL", StringComparison.OrdinalIgnoreCase)) ids = Space(null);
            else
            {
                ids = new List<ObjectId>();
                foreach (string t in s.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    ObjectId id = Find(t);
                    if (id.IsNull) Say("*Invalid selection*: " + t);
                    else if (!ids.Contains(id)) ids.Add(id);
                }
            }
            if (s.Length > 0) Say(ids.Count + " found");
            ids = Filtered(ids, filter);
            if (filter != null && s.Length > 0) Say(ids.Count + " pass the filter");
            return Selection(ids);
        }

        List<ObjectId> Filtered(IEnumerable<ObjectId> ids, SelectionFilter filter)
        {
            var r = new List<ObjectId>();
            foreach (ObjectId id in ids)
            {
                if (id.IsNull || id.IsErased) continue;
                var e = id.GetObject(OpenMode.ForRead) as Entity;
                if (e != null && (filter == null || filter.Matches(e))) r.Add(id);
            }
            return r;
        }

        public PromptSelectionResult SelectAll() { return Selection(Space(null)); }
        public PromptSelectionResult SelectImplied() { return Selection(Filtered(implied, null)); }
        public void SetImpliedSelection(ObjectId[] selectedObjects)
        {
            implied = selectedObjects == null ? new ObjectId[0] : (ObjectId[])selectedObjects.Clone();
            Host.ImpliedSet = true;
            Document.OnImpliedSelectionChanged();
        }
        internal void ClearImplied() { if (implied.Length > 0) { implied = new ObjectId[0]; Document.OnImpliedSelectionChanged(); } }

        // A file name typed on the command line (FILEDIA off); Enter takes the initial name.
        public PromptFileNameResult GetFileNameForSave(PromptSaveFileOptions o)
        {
            string s;
            if (!Ask(o.Message, out s)) return new PromptFileNameResult(PromptStatus.Cancel, "");
            s = s.Trim('"');
            if (s.Length == 0)
            {
                if (string.IsNullOrEmpty(o.InitialFileName)) return new PromptFileNameResult(PromptStatus.None, "");
                s = Path.Combine(o.InitialDirectory ?? "", o.InitialFileName);
            }
            return new PromptFileNameResult(PromptStatus.OK, s);
        }

        // One drag step: the jig samples the next input point (or keyword, Enter, *Cancel*) and updates its entity.
        public PromptResult Drag(Jig jig)
        {
            // The sampler runs once per call, so callers must call Drag again for each new point;
            // AutoCAD instead keeps sampling and updating the jig while the cursor moves and
            // returns only on the final input.
            var prompts = new Prompts();
            SamplerStatus st = jig.Sampler(prompts);
            PromptPointResult r = prompts.Last ?? new PromptPointResult(PromptStatus.Cancel, "", Point3d.Origin);
            if (st == SamplerStatus.Cancel) return new PromptResult(PromptStatus.Cancel, "");
            if (st == SamplerStatus.OK && r.Status == PromptStatus.OK && jig is EntityJig) ((EntityJig)jig).Update();
            return r;
        }

        sealed class Prompts : JigPrompts
        {
            internal PromptPointResult Last;
            public override PromptPointResult AcquirePoint(JigPromptPointOptions o)
            {
                bool none = (o.UserInputControls & UserInputControls.NullResponseAccepted) != 0;
                return Last = Point(o.Message, o.Keywords, none);
            }
        }
    }

    public sealed class EditorUserInteraction : IDisposable
    {
        internal EditorUserInteraction() { }
        public void Dispose() { }
    }
}
