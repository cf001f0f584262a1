/*
 * Registers the AutoCAD command MENUDT, which turns on the MENUBAR system variable when it is off
 * and prints what MenuBarUi.Build returns. Any exception is shown on the command line and fully
 * logged.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;

namespace TorvoLia
{
    public class MenuBarCmds
    {
        [Autodesk.AutoCAD.Runtime.CommandMethod("MENUDT")]
        public void MenuDt()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;
            try
            {
                // MENUBAR is set to 1 only when it reads 0, so other values are left unchanged.
                if (Convert.ToInt32(Application.GetSystemVariable("MENUBAR")) == 0)
                    Application.SetSystemVariable("MENUBAR", 1);
                ed.WriteMessage("\n" + MenuBarUi.Build());
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\nKhông tạo được menu: " + ex.Message);
                RibbonUi.Log("MENUDT: " + ex);
            }
        }
    }
}
