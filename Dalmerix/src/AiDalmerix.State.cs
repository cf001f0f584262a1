/*
 * Declares static fields shared across the partial AiDalmerix class, holding the latest audit
 * groups and library index state, and maps audit level codes to display labels.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Application;
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TorvoLia
{
    internal static partial class AiDalmerix
    {
        // Ket qua kiem tra gan nhat.
        internal static List<AuditGroup> LastAudit;
        internal static string LastAuditDoc;
        internal static DateTime LastAuditAt;

        private static List<LibEntry> libIdx; private static string libSig;
        private static int seq;
        private static MbtdSnap snap;

        /// <summary>
        /// Any code other than "loi" or "canh_bao", including null or an empty string, falls
        /// through to the "Gợi ý" label.
        /// </summary>
        internal static string AuditLevelName(string lv)
        {
            if (lv == "loi") return "Lỗi";
            if (lv == "canh_bao") return "Cảnh báo";
            return "Gợi ý";
        }
    }
}
