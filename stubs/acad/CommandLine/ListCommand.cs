// Part of the plain stand-in for AutoCAD: the built-in LIST, one line per model-space entity so a run's result can
// be read: handle, DXF type, layer, and the entity's main geometry or text.
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.CommandLine
{
    internal static class ListCommand
    {
        internal static void Run(Document doc)
        {
            Database db = doc.Database;
            int n = 0;
            using (Transaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    if (id.IsErased) continue;
                    var e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null) continue;
                    string d = e.Describe();
                    Output.Write("\n  " + e.Handle + "  " + e.GetRXClass().DxfName + "  Layer: \"" + e.Layer + "\"" + (string.IsNullOrEmpty(d) ? "" : "  " + d));
                    n++;
                }
            }
            Output.Write("\n" + n + " object(s) in model space.\n");
        }
    }
}
