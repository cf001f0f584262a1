// Part of the plain stand-in for AutoCAD: the UNDO command. Each command (or LISP expression that changes the drawing) run
// at the command line is one undo group: the first time an object of the drawing is opened for write or changed in it, its state before
// the change is kept (the same field copy a transaction's rollback uses), and the objects it adds are listed.
// UNDO n puts the last n groups back, newest first. Only the number of operations is taken (no Auto/Control/BEgin...).
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.CommandLine
{
    internal static class Undo
    {
        sealed class Group
        {
            internal string Name; internal Database Db;
            internal readonly Dictionary<DBObject, DBObject> Pre = new Dictionary<DBObject, DBObject>();
            internal readonly List<DBObject> Order = new List<DBObject>(), Added = new List<DBObject>();
            internal readonly HashSet<DBObject> AddedSet = new HashSet<DBObject>();
        }
        static readonly List<Group> groups = new List<Group>();
        static Group cur;

        internal static void Begin(string name, Database db) { cur = new Group { Name = name, Db = db }; }
        // A command is always a group (UNDO 1 after LIST undoes LIST); a LISP expression only when it changed the drawing.
        internal static void End(bool always = true) { if (cur != null && (always || cur.Order.Count + cur.Added.Count > 0)) groups.Add(cur); cur = null; }

        // Called before o changes (DBObject.AssertWriteEnabled, Transaction.Track).
        internal static void Before(DBObject o)
        {
            Group g = cur;
            if (g == null || o.Database != g.Db || g.Pre.ContainsKey(o) || g.AddedSet.Contains(o)) return;
            g.Pre[o] = ObjState.Copy(o, false); g.Order.Add(o);
        }
        internal static void Added(DBObject o) { Group g = cur; if (g != null && o.Database == g.Db && g.AddedSet.Add(o)) g.Added.Add(o); }

        internal static void Run(Document doc)
        {
            Output.Write("\nEnter the number of operations to undo <1>: ");
            string a = Host.Read();
            if (a == null || Host.IsCancel(a)) { Host.Cancelled = true; return; }
            Output.Write(a);
            int n = 1;
            if (a.Trim() != "" && (!int.TryParse(a.Trim(), out n) || n < 1)) { Output.Write("\nRequires a positive integer.\n"); Host.Cancelled = true; return; }
            var names = new List<string>();
            for (; n > 0 && groups.Count > 0; n--)
            {
                Group g = groups[groups.Count - 1];
                groups.RemoveAt(groups.Count - 1);
                for (int i = g.Added.Count - 1; i >= 0; i--)
                {
                    DBObject o = g.Added[i];
                    if (o.stub == null || o.stub.Obj != o) continue;
                    g.Db.Remove(o); g.Db.RaiseErased(o, true);
                }
                for (int i = g.Order.Count - 1; i >= 0; i--)
                {
                    DBObject o = g.Order[i];
                    if (o.stub == null || o.stub.Obj != o) continue;
                    bool was = o.erased;
                    ObjState.Restore(o, g.Pre[o]);
                    if (was != o.erased) g.Db.RaiseErased(o, o.erased); else g.Db.RaiseModified(o);
                }
                names.Insert(0, g.Name);
            }
            Output.Write("\n" + (names.Count > 0 ? string.Join(" ", names) : "") + (groups.Count == 0 ? (names.Count > 0 ? "\n" : "") + "Everything has been undone" : "") + "\n");
        }
    }
}
