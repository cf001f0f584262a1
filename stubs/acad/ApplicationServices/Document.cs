// Part of the plain stand-in for AutoCAD: Document (one drawing with its database, editor and command events).
using System;
using System.Collections;
using System.Drawing;
using Autodesk.AutoCAD.CommandLine;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class Document : DisposableWrapper
    {
        readonly Hashtable userData = new Hashtable();

        internal Document(Database db, string name)
        {
            Database = db; Name = name;
            Editor = new Editor(this);
        }

        public Database Database { get; private set; }
        public Editor Editor { get; private set; }
        public string Name { get; private set; }
        /// <summary>
        /// Always false here, even for a drawing opened from a file; AutoCAD gives true for a
        /// drawing saved under a name.
        /// </summary>
        public bool IsNamedDrawing { get { return false; } }
        public Hashtable UserData { get { return userData; } }
        public string CommandInProgress { get { return Host.Command ?? ""; } }

        public event CommandEventHandler CommandWillStart;
        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandCancelled;
        public event CommandEventHandler CommandFailed;
        public event UnknownCommandEventHandler UnknownCommand;
        public event EventHandler ImpliedSelectionChanged;

        /// <summary>
        /// This lock holds nothing and its Dispose is empty; AutoCAD's lock guards the document
        /// until disposed.
        /// </summary>
        public DocumentLock LockDocument() { return new DocumentLock(); }

        // Queues the text as typed input: spaces and newlines end each entry, "(...)" is one LISP expression.
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) { Host.Type(command); }

        // The current view at the asked size: a plain drawing of the model-space entities (PreviewImage.cs).
        public Bitmap CapturePreviewImage(uint width, uint height)
        {
            return PreviewImage.Draw(Database, (int)Math.Max(1, width), (int)Math.Max(1, height));
        }

        internal void OnCommand(int which, string name)
        {
            var h = which == 0 ? CommandWillStart : which == 1 ? CommandEnded : which == 2 ? CommandCancelled : CommandFailed;
            if (h != null) Host.Safe(() => h(this, new CommandEventArgs(name)));
        }
        internal void OnUnknownCommand(string name) { var h = UnknownCommand; if (h != null) Host.Safe(() => h(this, new UnknownCommandEventArgs(name))); }
        internal void OnImpliedSelectionChanged() { var h = ImpliedSelectionChanged; if (h != null) Host.Safe(() => h(this, EventArgs.Empty)); }
    }

    public sealed class DocumentLock : IDisposable
    {
        internal DocumentLock() { }
        public void Dispose() { }
    }
}
