// Part of the plain stand-in for AutoCAD: the prompt options and keywords of EditorInput.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// Keyword is internal in this stub, whereas AutoCAD's Keyword class is public, so code that
    /// enumerates a KeywordCollection cannot use its items by type.
    /// </summary>
    internal sealed class Keyword
    {
        internal Keyword(string global, string local, string display, bool visible, bool enabled)
        { GlobalName = global; LocalName = local; DisplayName = display; Visible = visible; Enabled = enabled; }
        internal string GlobalName, LocalName, DisplayName;
        internal bool Visible, Enabled;
    }

    public class KeywordCollection : IEnumerable
    {
        readonly List<Keyword> list = new List<Keyword>();
        public void Add(string globalName, string localName, string displayName, bool visible, bool enabled)
        { list.Add(new Keyword(globalName, localName, displayName, visible, enabled)); }
        public IEnumerator GetEnumerator() { return list.GetEnumerator(); }

        // Fills the collection from "... [Local1/Local2] ..." in the message and the global names, as AutoCAD does.
        internal void FromMessage(string message, string globalKeywords)
        {
            string[] g = (globalKeywords ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string[] l = g;
            int a = message == null ? -1 : message.LastIndexOf('['), b = a < 0 ? -1 : message.IndexOf(']', a);
            if (b > a)
            {
                string[] d = message.Substring(a + 1, b - a - 1).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (d.Length == g.Length) l = d;
            }
            for (int i = 0; i < g.Length; i++) Add(g[i], l[i].Trim(), l[i].Trim(), true, true);
        }

        // AutoCAD's keyword matching: the whole name, or an abbreviation given by its capital letters
        // ("LType": LT, LTY...; "eXit": X). A leading '_' matches the global names. Returns the global name.
        internal string Match(string input)
        {
            if (string.IsNullOrEmpty(input)) return null;
            bool global = input[0] == '_';
            string s = global ? input.Substring(1) : input;
            if (s.Length == 0) return null;
            foreach (Keyword k in list)
                if (k.Enabled && string.Equals(global ? k.GlobalName : k.LocalName, s, StringComparison.OrdinalIgnoreCase)) return k.GlobalName;
            foreach (Keyword k in list)
                if (k.Enabled && Abbrev(global ? k.GlobalName : k.LocalName, s)) return k.GlobalName;
            return null;
        }

        static bool Abbrev(string name, string s)
        {
            int i = 0;
            while (i < name.Length && !char.IsUpper(name[i])) i++;
            if (i == name.Length) return false;
            int j = i;
            while (j < name.Length && char.IsUpper(name[j])) j++;
            if (j == name.Length) return false;
            if (i > 0) return string.Equals(name.Substring(i, j - i), s, StringComparison.OrdinalIgnoreCase);
            return s.Length >= j && s.Length <= name.Length && name.StartsWith(s, StringComparison.OrdinalIgnoreCase);
        }
    }

    public abstract class PromptOptions
    {
        readonly KeywordCollection keywords = new KeywordCollection();
        protected PromptOptions(string message) { Message = message; }
        protected PromptOptions(string messageAndKeywords, string globalKeywords) { Message = messageAndKeywords; keywords.FromMessage(messageAndKeywords, globalKeywords); }
        internal string Message { get; private set; }
        public KeywordCollection Keywords { get { return keywords; } }
    }

    public abstract class PromptEditorOptions : PromptOptions
    {
        protected PromptEditorOptions(string message) : base(message) { }
        protected PromptEditorOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
    }

    public abstract class PromptNumericalOptions : PromptEditorOptions
    {
        protected PromptNumericalOptions(string message) : base(message) { AllowNegative = true; AllowZero = true; }
        public bool AllowNone { get; set; }
        public bool AllowNegative { get; set; }
        public bool AllowZero { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public class PromptIntegerOptions : PromptNumericalOptions
    {
        public PromptIntegerOptions(string message) : base(message) { LowerLimit = int.MinValue; UpperLimit = int.MaxValue; }
        public int DefaultValue { get; set; }
        public int LowerLimit { get; set; }
        public int UpperLimit { get; set; }
    }

    public class PromptDoubleOptions : PromptNumericalOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public double DefaultValue { get; set; }
    }

    public class PromptDistanceOptions : PromptNumericalOptions
    {
        public PromptDistanceOptions(string message) : base(message) { }
        public double DefaultValue { get; set; }
    }

    public class PromptPointOptions : PromptEditorOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public PromptPointOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
        public bool AllowNone { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }

    public class PromptStringOptions : PromptEditorOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
    }

    public class PromptKeywordOptions : PromptEditorOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
        public bool AllowNone { get; set; }
    }

    public class PromptEntityOptions : PromptEditorOptions
    {
        internal readonly List<KeyValuePair<Type, bool>> Allowed = new List<KeyValuePair<Type, bool>>();
        internal string RejectMessage;
        public PromptEntityOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public void SetRejectMessage(string message) { RejectMessage = message; }
        /// <summary>
        /// This stub accepts AddAllowedClass before SetRejectMessage, whereas AutoCAD throws unless
        /// a reject message has been set first.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) { Allowed.Add(new KeyValuePair<Type, bool>(type, exactMatch)); }
    }

    public class PromptSaveFileOptions : PromptEditorOptions
    {
        public PromptSaveFileOptions(string message) : base(message) { }
        public string Filter { get; set; }
        public string InitialDirectory { get; set; }
        public string InitialFileName { get; set; }
    }
}
