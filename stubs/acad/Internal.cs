// Part of the plain stand-in for AutoCAD: Autodesk.AutoCAD.Internal.Utils over the stand-in's command-line history.
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Internal
{
    public static class Utils
    {
        public static List<string> GetLastCommandLines(int lastLines, bool ignoreNull) { return CommandLine.Output.LastLines(lastLines, ignoreNull); }
        public static void SetFocusToDwgView() { }
    }
}
