/*
 * Collects audit findings into groups that count every finding added while keeping only a bounded
 * number of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;

namespace TorvoLia
{
    internal sealed class AuditItem
    {
        public double[] At;
        public string Msg;
        public List<string> H = new List<string>();
    }

    internal sealed class AuditGroup
    {
        public string Code, Title, Level, Fix, Hint;
        public int Count;
        public readonly List<AuditItem> Items = new List<AuditItem>();

        internal void Add(AuditItem it)
        {
            Count++;
            // Count rises on every call, but Items stops growing at 400 entries, so Count can
            // exceed Items.Count.
            if (Items.Count < 400) Items.Add(it);
        }
    }
}
