// Part of the plain stand-in for AutoCAD: the event arguments and handlers of ApplicationServices.
using System;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(string name) { GlobalCommandName = name; }
        public string GlobalCommandName { get; private set; }
    }
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public class UnknownCommandEventArgs : EventArgs
    {
        internal UnknownCommandEventArgs(string name) { GlobalCommandName = name; }
        public string GlobalCommandName { get; private set; }
    }
    public delegate void UnknownCommandEventHandler(object sender, UnknownCommandEventArgs e);

    public class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document doc) { Document = doc; }
        public Document Document { get; private set; }
    }
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    /// <summary>
    /// AutoCAD's version also carries the document and its current and previous lock modes; this
    /// stub keeps only the command name and a veto flag.
    /// </summary>
    public class DocumentLockModeChangedEventArgs : EventArgs
    {
        internal DocumentLockModeChangedEventArgs(string name) { GlobalCommandName = name; }
        public string GlobalCommandName { get; private set; }
        internal bool Vetoed { get; private set; }
        public void Veto() { Vetoed = true; }
    }
    public delegate void DocumentLockModeChangedEventHandler(object sender, DocumentLockModeChangedEventArgs e);

    public class SystemVariableChangedEventArgs : EventArgs
    {
        internal SystemVariableChangedEventArgs(string name) { Name = name; }
        public string Name { get; private set; }
    }
    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);
}
