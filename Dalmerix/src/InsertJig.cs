/*
 * An AutoCAD EntityJig that drags a BlockReference with the cursor to pick its insertion point.
 * Sampler stores each new cursor point in pos, Update then moves the block there, and the caller
 * reads Pos once the drag ends.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace TorvoLia
{
    /// <summary>
    /// Jig dùng chung cho các lệnh chèn block: BlockReference đi theo chuột
    /// để chọn tâm chèn.
    /// </summary>
    public class InsertJig : EntityJig
    {
        private Point3d pos;                               // tâm hiện tại theo chuột
        private readonly string msg;
        private readonly string kws;

        public InsertJig(BlockReference br,
                         string prompt = null, string keywords = null)
            : base(br)
        {
            // Seeding pos with the block's current position gives the first sample something to
            // compare against.
            pos = br.Position;
            msg = prompt ?? "\nChọn tâm cột (giao trục) [Xoay/Ketthuc]: ";
            // Space-separated keywords that match the bracketed list in the default prompt.
            kws = keywords ?? "Xoay Ketthuc";
        }

        public Point3d Pos
        {
            get { return pos; }
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            var opt = new JigPromptPointOptions(msg, kws);
            opt.UserInputControls = UserInputControls.Accept3dCoordinates
                | UserInputControls.NullResponseAccepted;

            PromptPointResult res = prompts.AcquirePoint(opt);
            if (res.Status == PromptStatus.Cancel || res.Status == PromptStatus.Error)
                return SamplerStatus.Cancel;
            // A keyword or Enter returns OK without changing pos, so the caller must check the
            // drag result to tell these apart from a picked point.
            if (res.Status != PromptStatus.OK) return SamplerStatus.OK;

            var newPos = res.Value;
            // Moves under 1e-6 return NoChange, so AutoCAD skips a redraw.
            if (newPos.DistanceTo(pos) < 1e-6) return SamplerStatus.NoChange;
            pos = newPos;
            return SamplerStatus.OK;
        }

        protected override bool Update()
        {
            ((BlockReference)Entity).Position = pos;
            return true;
        }
    }
}
