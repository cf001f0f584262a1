// Part of the plain stand-in for AutoCAD: jigs. Editor.Drag samples the jig once with the next input point.
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum SamplerStatus { OK = 0, NoChange = 1, Cancel = -1 }

    /// <summary>
    /// Only two of AutoCAD's UserInputControls flags are defined here.
    /// </summary>
    [Flags]
    public enum UserInputControls { NullResponseAccepted = 2, Accept3dCoordinates = 128 }

    public abstract class JigPromptOptions
    {
        readonly KeywordCollection keywords = new KeywordCollection();
        protected JigPromptOptions(string messageAndKeywords, string globalKeywords) { Message = messageAndKeywords; keywords.FromMessage(messageAndKeywords, globalKeywords); }
        internal string Message { get; private set; }
        public KeywordCollection Keywords { get { return keywords; } }
        public UserInputControls UserInputControls { get; set; }
    }

    public abstract class JigPromptGeometryOptions : JigPromptOptions
    {
        protected JigPromptGeometryOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
    }

    public class JigPromptPointOptions : JigPromptGeometryOptions
    {
        public JigPromptPointOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
    }

    public abstract class JigPrompts
    {
        public abstract PromptPointResult AcquirePoint(JigPromptPointOptions options);
    }

    public abstract class Jig
    {
        protected internal abstract SamplerStatus Sampler(JigPrompts prompts);
    }

    public abstract class EntityJig : Jig
    {
        readonly Entity entity;
        protected EntityJig(Entity entity) { this.entity = entity; }
        protected Entity Entity { get { return entity; } }
        protected internal abstract bool Update();
    }
}
