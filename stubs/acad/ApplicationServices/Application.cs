// Part of the plain stand-in for AutoCAD: Application (Core.Application and the ApplicationServices one, same members).
using System;
using System.Windows.Forms;
using Autodesk.AutoCAD.CommandLine;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Windows;

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get { return Host.Docs; } }
        public static Window MainWindow { get { return Host.Main; } }
        public static Autodesk.AutoCAD.Windows.StatusBar StatusBar { get { return Host.Status; } }
        /// <summary>
        /// This stub always returns 24.3, whereas AutoCAD reports the version actually running.
        /// </summary>
        public static Version Version { get { return new Version(24, 3); } }
        // One in-memory automation object for the session (menus only).
        public static object AcadApplication { get { return AcadAutomation.App; } }

        public static event EventHandler Idle { add { Host.Idle += value; } remove { Host.Idle -= value; } }
        public static event EventHandler QuitWillStart { add { Host.QuitWillStart += value; } remove { Host.QuitWillStart -= value; } }
        public static event SystemVariableChangedEventHandler SystemVariableChanged { add { SysVars.Changed += value; } remove { SysVars.Changed -= value; } }

        public static object GetSystemVariable(string name) { return SysVars.Get(name); }
        public static void SetSystemVariable(string name, object value) { SysVars.Set(name, value); }

        // Calls a LISP function by name (the first item); only the plug-in's [LispFunction]s are loaded here.
        public static ResultBuffer Invoke(ResultBuffer args) { return Lisp.Invoke(args); }

        /// <summary>
        /// Does nothing in this stub, whereas AutoCAD updates the screen.
        /// </summary>
        public static void UpdateScreen() { }

        public static DialogResult ShowModalDialog(Form formToShow) { return Host.Modal(() => formToShow.ShowDialog(Host.Main.Form)); }
        public static void ShowModelessDialog(Form formToShow) { formToShow.Show(Host.Main.Form); }
        /// <summary>
        /// This stub writes the message as text output after a new line, whereas AutoCAD shows a
        /// modal alert box.
        /// </summary>
        public static void ShowAlertDialog(string message) { Output.NewLine(); Output.Write(message + "\n"); }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get { return Core.Application.DocumentManager; } }
        public static Window MainWindow { get { return Core.Application.MainWindow; } }
        public static Autodesk.AutoCAD.Windows.StatusBar StatusBar { get { return Core.Application.StatusBar; } }
        public static Version Version { get { return Core.Application.Version; } }
        public static object AcadApplication { get { return Core.Application.AcadApplication; } }

        public static event EventHandler Idle { add { Core.Application.Idle += value; } remove { Core.Application.Idle -= value; } }
        public static event EventHandler QuitWillStart { add { Core.Application.QuitWillStart += value; } remove { Core.Application.QuitWillStart -= value; } }
        public static event SystemVariableChangedEventHandler SystemVariableChanged { add { Core.Application.SystemVariableChanged += value; } remove { Core.Application.SystemVariableChanged -= value; } }

        public static object GetSystemVariable(string name) { return Core.Application.GetSystemVariable(name); }
        public static void SetSystemVariable(string name, object value) { Core.Application.SetSystemVariable(name, value); }
        public static ResultBuffer Invoke(ResultBuffer args) { return Core.Application.Invoke(args); }
        public static void UpdateScreen() { Core.Application.UpdateScreen(); }
        public static DialogResult ShowModalDialog(Form formToShow) { return Core.Application.ShowModalDialog(formToShow); }
        public static void ShowModelessDialog(Form formToShow) { Core.Application.ShowModelessDialog(formToShow); }
        public static void ShowAlertDialog(string message) { Core.Application.ShowAlertDialog(message); }
    }
}
