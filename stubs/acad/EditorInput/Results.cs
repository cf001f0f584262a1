// Part of the plain stand-in for AutoCAD: prompt results and selection sets of EditorInput.
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// AutoCAD's PromptStatus also has Modeless and Other members, which this stub leaves out, so
    /// code that tests for those statuses cannot be exercised here.
    /// </summary>
    public enum PromptStatus { None = 5000, OK = 5100, Error = -5001, Cancel = -5002, Keyword = -5005 }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string text) { Status = status; StringResult = text ?? ""; }
        public PromptStatus Status { get; private set; }
        public string StringResult { get; private set; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, string text, Point3d value) : base(status, text) { Value = value; }
        public Point3d Value { get; private set; }
    }

    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, string text, double value) : base(status, text) { Value = value; }
        public double Value { get; private set; }
    }

    public class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, string text, int value) : base(status, text) { Value = value; }
        public int Value { get; private set; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, string text, ObjectId id) : base(status, text) { ObjectId = id; }
        public ObjectId ObjectId { get; private set; }
    }

    public class PromptFileNameResult : PromptResult
    {
        internal PromptFileNameResult(PromptStatus status, string text) : base(status, text) { }
    }

    public class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) : base(status, "") { Value = value; }
        public SelectionSet Value { get; private set; }
    }

    public abstract class SelectionSet
    {
        public abstract int Count { get; }
        public abstract ObjectId[] GetObjectIds();
    }

    internal sealed class IdSelectionSet : SelectionSet
    {
        readonly ObjectId[] ids;
        internal IdSelectionSet(IEnumerable<ObjectId> ids) { this.ids = new List<ObjectId>(ids).ToArray(); }
        public override int Count { get { return ids.Length; } }
        public override ObjectId[] GetObjectIds() { return (ObjectId[])ids.Clone(); }
    }
}
