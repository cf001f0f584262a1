// Part of the plain stand-in for AutoCAD: DocumentCollection (the stand-in holds one drawing, Drawing1.dwg).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Autodesk.AutoCAD.CommandLine;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public sealed class DocumentCollection : IEnumerable
    {
        readonly List<Document> docs = new List<Document>();
        internal DocumentCollection() { }

        public Document MdiActiveDocument { get; private set; }
        public IEnumerator GetEnumerator() { return docs.ToArray().GetEnumerator(); }

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentToBeDeactivated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;
        public event DocumentLockModeChangedEventHandler DocumentLockModeChanged;

        // The stand-in is always in application context between commands, so the callback runs at once.
        public Task ExecuteInCommandContextAsync(Func<object, Task> callback, object data) { return callback(data); }

        internal void Add(Document doc) { docs.Add(doc); MdiActiveDocument = doc; }

        internal void Close(Document doc)
        {
            var h = DocumentToBeDestroyed;
            if (h != null) Host.Safe(() => h(this, new DocumentCollectionEventArgs(doc)));
            docs.Remove(doc);
            if (MdiActiveDocument == doc) MdiActiveDocument = docs.Count > 0 ? docs[0] : null;
        }

        // Raised before a command runs; false when a handler vetoed it.
        internal bool LockFor(Document doc, string globalName)
        {
            var h = DocumentLockModeChanged;
            if (h == null) return true;
            var e = new DocumentLockModeChangedEventArgs(globalName);
            Host.Safe(() => h(this, e));
            return !e.Vetoed;
        }
    }
}
