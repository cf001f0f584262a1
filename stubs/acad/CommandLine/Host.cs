// Part of the plain stand-in for AutoCAD: the command line. The main thread runs the WinForms message loop and
// executes the input; the input (a script file, or standard input read on another thread) and the typed text
// queued by SendStringToExecute are taken one entry at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;

namespace Autodesk.AutoCAD.CommandLine
{
    internal static class Host
    {
        internal static DocumentCollection Docs;
        internal static Window Main;
        internal static readonly Autodesk.AutoCAD.Windows.StatusBar Status = new Autodesk.AutoCAD.Windows.StatusBar();
        internal static event EventHandler Idle;
        internal static event EventHandler QuitWillStart;

        // The running command (its global name), and what the editor needs to know about it.
        internal static string Command;
        internal static bool UsePickSet, ImpliedSet, Cancelled;
        static bool script;
        static int dialogs;
        // CMDACTIVE: 1 a command, 4 a script, 8 a dialog box.
        internal static int CmdActive { get { return (Command != null ? 1 : 0) | (script ? 4 : 0) | (dialogs > 0 ? 8 : 0); } }

        internal struct ViewState
        {
            internal ViewState(Point2d center, double height, double width) { Center = center; Height = height; Width = width; }
            internal Point2d Center; internal double Height, Width;
        }
        /// <summary>
        /// The screen is fixed at 1600 × 900 pixels, where AutoCAD measures its real drawing area,
        /// so the starting view, 297 units high, is 297 × 1600 / 900 = 528 units wide.
        /// </summary>
        internal const int ScreenWidth = 1600, ScreenHeight = 900;
        internal static ViewState View = new ViewState(new Point2d(210, 148.5), 297, 297.0 * ScreenWidth / ScreenHeight);

        static readonly object gate = new object();
        static readonly LinkedList<string> typed = new LinkedList<string>();   // read before the input lines
        static readonly List<string> deferred = new List<string>();            // typed by a running command: queued when it ends
        static readonly Queue<string> lines = new Queue<string>();
        static readonly AutoResetEvent arrived = new AutoResetEvent(false);
        static bool eof, pumping, quit;

        internal static int Run(string dll, string scriptFile, string drawing = null)
        {
            Output.Init();
            System.Windows.Forms.Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            System.Windows.Forms.Application.ThreadException += (s, e) => Report("a window event", e.Exception);
            Form main;
            try
            {
                main = new Form { Text = "AutoCAD", ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(0, 0), Size = new System.Drawing.Size(ScreenWidth, ScreenHeight) };
                IntPtr h = main.Handle;
            }
            catch (System.Exception e)
            {
                Console.Error.WriteLine("acad: cannot open the main window (" + e.Message + "); WinForms needs an X display: run under xvfb-run -a");
                return 2;
            }
            Main = new Window(main);
            Docs = new DocumentCollection();
            var db0 = new Database(true, false);
            if (drawing != null) db0.ReadDwgFile(drawing, FileOpenMode.OpenForReadAndAllShare, true, "");
            var doc = new Document(db0, drawing != null ? Path.GetFullPath(drawing) : "Drawing1.dwg");
            Docs.Add(doc);
            HostApplicationServices.WorkingDatabase = doc.Database;
            Watch(doc.Database);

            if (scriptFile != null)
            {
                script = true;
                foreach (string l in File.ReadAllLines(scriptFile, Encoding.UTF8)) lines.Enqueue(l);
                eof = true;
            }
            else
            {
                var reader = new Thread(ReadStdin) { IsBackground = true, Name = "acad input" };
                reader.Start();
            }
            if (!Plugin.Load(dll)) return 2;

            string line;
            while ((line = Next(true)) != null) Execute(line);

            Output.NewLine();
            var q = QuitWillStart;
            if (q != null) Safe(() => q(null, EventArgs.Empty));
            foreach (Document d in Docs) Docs.Close(d);
            Plugin.Terminate();
            Output.NewLine();
            return 0;
        }

        static void ReadStdin()
        {
            var r = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            string l;
            while ((l = r.ReadLine()) != null) { lock (gate) lines.Enqueue(l); arrived.Set(); }
            lock (gate) eof = true;
            arrived.Set();
        }

        // DBMOD follows the drawing's changes.
        static void Watch(Database db)
        {
            // These handlers only ever set DBMOD to 1, for any append, change or erase; AutoCAD
            // keeps DBMOD as a bit code that also records changed system variables, windows and
            // views.
            db.ObjectAppended += (s, e) => SysVars.Put("DBMOD", (short)1);
            db.ObjectModified += (s, e) => SysVars.Put("DBMOD", (short)1);
            db.ObjectErased += (s, e) => SysVars.Put("DBMOD", (short)1);
        }

        // ---------- input ----------

        // The next entry for a prompt inside a command; null when the input has ended.
        internal static string Read() { return Next(false); }

        internal static bool IsCancel(string s) { return s == "\x03" || s.Trim().Equals("*Cancel*", StringComparison.OrdinalIgnoreCase); }

        // Takes the next entry, pumping window messages while it waits. At the command prompt Application.Idle is
        // raised first, and again every 200 ms while nothing comes. A LISP expression runs over lines until its
        // parentheses balance.
        static string Next(bool commandLevel)
        {
            bool prev = pumping;
            pumping = true;
            try
            {
                DateTime idled = DateTime.MinValue;
                while (true)
                {
                    System.Windows.Forms.Application.DoEvents();
                    if (commandLevel && (DateTime.Now - idled).TotalMilliseconds >= 200)
                    {
                        idled = DateTime.Now;
                        var h = Idle;
                        if (h != null) foreach (EventHandler d in h.GetInvocationList()) Safe(() => d(null, EventArgs.Empty));
                        System.Windows.Forms.Application.DoEvents();
                    }
                    if (quit && commandLevel) return null;
                    lock (gate)
                    {
                        if (typed.Count > 0) { string t = typed.First.Value; typed.RemoveFirst(); return t; }
                        if (lines.Count > 0)
                        {
                            string l = lines.Dequeue();
                            if (l.TrimStart().StartsWith("(")) while (!Lisp.Complete(l) && lines.Count > 0) l += "\n" + lines.Dequeue();
                            return l;
                        }
                        if (eof) return null;
                    }
                    arrived.WaitOne(20);
                }
            }
            finally { pumping = prev; }
        }

        // SendStringToExecute: spaces and newlines end each entry (a trailing one is Enter), "(...)" is one entry
        // and Ctrl+C (\x03) cancels. Text sent by the running command itself is taken after the command ends.
        internal static void Type(string text)
        {
            var toks = Split(text ?? "");
            lock (gate)
            {
                if (Command != null && !pumping) deferred.AddRange(toks);
                else foreach (string t in toks) typed.AddLast(t);
            }
            arrived.Set();
        }

        static List<string> Split(string s)
        {
            var r = new List<string>();
            var cur = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\x03') { if (cur.Length > 0) r.Add(cur.ToString()); cur.Clear(); r.Add("\x03"); }
                else if (c == '(' && cur.Length == 0)
                {
                    int j = i, depth = 0; bool str = false;
                    for (; j < s.Length; j++)
                    {
                        char d = s[j];
                        if (str) { if (d == '\\') j++; else if (d == '"') str = false; }
                        else if (d == '"') str = true;
                        else if (d == '(') depth++;
                        else if (d == ')' && --depth == 0) break;
                    }
                    r.Add(s.Substring(i, Math.Min(j + 1, s.Length) - i));
                    i = j;
                    if (i + 1 < s.Length && (s[i + 1] == ' ' || s[i + 1] == '\n')) i++;
                    else if (i + 2 < s.Length && s[i + 1] == '\r' && s[i + 2] == '\n') i += 2;
                }
                else if (c == ' ' || c == '\n') { r.Add(cur.ToString()); cur.Clear(); }
                else if (c == '\r') { if (i + 1 < s.Length && s[i + 1] == '\n') continue; r.Add(cur.ToString()); cur.Clear(); }
                else cur.Append(c);
            }
            if (cur.Length > 0) r.Add(cur.ToString());
            return r;
        }

        // ---------- commands ----------

        static void Execute(string line)
        {
            string s = line.Trim();
            // Enter at the command prompt repeats the last command in AutoCAD; the stand-in ignores it.
            if (s.Length == 0) return;
            Output.NewLine();
            if (IsCancel(s)) { Output.Write("Command: *Cancel*\n"); return; }
            Output.Write("Command: " + s);
            if (s.StartsWith("("))
            {
                Undo.Begin(s, Docs.MdiActiveDocument.Database);
                try { string r = Lisp.Print(Lisp.Eval(Lisp.Read(s))); Output.NewLine(); Output.Write(r + "\n"); }
                catch (Lisp.LispError e) { Output.NewLine(); Output.Write("; error: " + e.Message + "\n"); }
                catch (System.Exception e) { Output.NewLine(); Output.Write("; error: " + e.Message + "\n"); Console.Error.WriteLine("acad: " + s + ": " + e); }
                finally { Undo.End(false); }
                return;
            }
            // A space ends the command name; what follows answers its prompts.
            int sp = s.IndexOf(' ');
            if (sp > 0)
            {
                var rest = Split(s.Substring(sp + 1) + " ");
                lock (gate) for (int k = rest.Count - 1; k >= 0; k--) typed.AddFirst(rest[k]);
                s = s.Substring(0, sp);
            }
            // The '_', '.' and apostrophe prefixes are all just stripped, and plug-in commands are
            // looked up before the built-ins, so '.LIST' runs a plug-in's LIST if one is defined;
            // in AutoCAD, '.' asks for the built-in command and an apostrophe runs it
            // transparently.
            string name = s.TrimStart('_', '.', '\'').ToUpperInvariant();
            Document doc = Docs.MdiActiveDocument;
            Cmd c;
            if (!Plugin.Commands.TryGetValue(name, out c) && !BuiltIns.TryGetValue(name, out c))
            {
                doc.OnUnknownCommand(name);
                Output.NewLine();
                Output.Write("Unknown command \"" + name + "\".  Press F1 for help.\n");
                return;
            }
            Run(c, doc);
        }

        static void Run(Cmd c, Document doc)
        {
            // The licence gate of the plug-in listens here: a veto stops the command before it starts.
            if (!Docs.LockFor(doc, c.Name)) return;
            Command = c.Name;
            UsePickSet = (c.Flags & CommandFlags.UsePickSet) != 0; ImpliedSet = false; Cancelled = false;
            if (!UsePickSet) doc.Editor.ClearImplied();
            doc.OnCommand(0, c.Name);
            if (c.Name != "UNDO") Undo.Begin(c.Name, doc.Database);
            bool failed = false;
            try
            {
                if (c.BuiltIn != null) c.BuiltIn(doc);
                else Plugin.Call(c.Method, doc, null);
            }
            catch (System.Exception e)
            {
                // An exception thrown by the command is written to the command line and standard
                // error, and the session goes on; AutoCAD reports it in an exception dialog.
                failed = true;
                Output.NewLine();
                Output.Write("Unhandled exception in command " + c.Name + ": " + e.GetType().FullName + ": " + e.Message + "\n");
                Console.Error.WriteLine("acad: command " + c.Name + ": " + e);
            }
            Command = null;
            Undo.End();
            UsePickSet = false;
            doc.OnCommand(failed ? 3 : Cancelled ? 2 : 1, c.Name);
            if (!ImpliedSet) doc.Editor.ClearImplied();
            lock (gate) { foreach (string t in deferred) typed.AddLast(t); deferred.Clear(); }
            Output.NewLine();
        }

        /// <summary>
        /// Only these three commands are built in; any other AutoCAD command name that no plug-in
        /// defines gives the unknown-command message and the UnknownCommand event.
        /// </summary>
        static readonly Dictionary<string, Cmd> BuiltIns = new Dictionary<string, Cmd>(StringComparer.OrdinalIgnoreCase)
        {
            { "LIST", new Cmd { Name = "LIST", BuiltIn = ListCommand.Run } },
            { "UNDO", new Cmd { Name = "UNDO", BuiltIn = Undo.Run } },
            { "QUIT", new Cmd { Name = "QUIT", BuiltIn = Quit } },
        };

        // QUIT ends the session; a changed drawing first asks whether to save (the stand-in keeps no file: Yes and No
        // both leave, Cancel stays).
        static void Quit(Document doc)
        {
            if (Convert.ToInt32(SysVars.Get("DBMOD")) != 0)
            {
                Output.Write("\nSave changes to " + doc.Name + "? [Yes/No/Cancel] <Yes>: ");
                string a = Read();
                if (a != null) Output.Write(a);
                if (a == null || IsCancel(a) || a.Trim().TrimStart('_').StartsWith("C", StringComparison.OrdinalIgnoreCase)) { Cancelled = true; return; }
            }
            quit = true;
        }

        // ---------- helpers ----------

        internal static DialogResult Modal(Func<DialogResult> show)
        {
            dialogs++;
            try { return show(); }
            finally { dialogs--; }
        }

        // Runs a plug-in event handler; what it throws is reported, as AutoCAD keeps running.
        internal static void Safe(Action a)
        {
            try { a(); }
            catch (System.Exception e) { Report("an event handler", e); }
        }

        internal static void Report(string where, System.Exception e)
        {
            Console.Error.WriteLine("acad: exception in " + where + ": " + e);
        }
    }
}
