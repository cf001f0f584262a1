// Part of the plain stand-in for AutoCAD: loading a .NET plug-in as NETLOAD does (extension applications,
// [CommandMethod] commands and [LispFunction] functions).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.CommandLine
{
    internal sealed class Cmd
    {
        internal string Name;
        internal CommandFlags Flags;
        internal MethodInfo Method;
        internal Action<Document> BuiltIn;
    }

    internal static class Plugin
    {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
        internal static readonly Dictionary<string, Cmd> Commands = new Dictionary<string, Cmd>(StringComparer.OrdinalIgnoreCase);
        internal static readonly Dictionary<string, MethodInfo> Functions = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        static readonly List<IExtensionApplication> apps = new List<IExtensionApplication>();
        // One instance per class per document, for instance-method commands and functions.
        static readonly Dictionary<Document, Dictionary<Type, object>> instances = new Dictionary<Document, Dictionary<Type, object>>();

        internal static bool Load(string path)
        {
            Assembly asm;
            Type[] types;
            try
            {
                asm = Assembly.LoadFrom(Path.GetFullPath(path));
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); Host.Report("loading types of " + path, e.LoaderExceptions.FirstOrDefault() ?? e); }
            }
            catch (System.Exception e)
            {
                Output.Write("\nCannot load assembly. Error details: " + e.GetType().FullName + ": " + e.Message + "\n");
                return false;
            }
            foreach (Type t in types)
            {
                try
                {
                    // Every public, concrete type implementing IExtensionApplication is created.
                    // This stub never reads the [assembly: ExtensionApplication] attribute, which
                    // AutoCAD uses, when present, to choose the one class to create.
                    if (t.IsClass && !t.IsAbstract && t.IsPublic && typeof(IExtensionApplication).IsAssignableFrom(t))
                        apps.Add((IExtensionApplication)Activator.CreateInstance(t));
                }
                catch (System.Exception e) { Host.Report("creating " + t.FullName, e); }
            }
            foreach (IExtensionApplication app in apps)
            {
                try { app.Initialize(); }
                catch (System.Exception e) { Host.Report(app.GetType().FullName + ".Initialize", e); }
            }
            // Commands come from the [assembly: CommandClass] types when there are any, else from every public type.
            var classes = asm.GetCustomAttributes(typeof(CommandClassAttribute), false).Cast<CommandClassAttribute>().Select(a => a.Type).ToList();
            foreach (Type t in classes.Count > 0 ? classes : types.Where(x => x.IsPublic || x.IsNestedPublic).ToList())
            {
                try
                {
                    foreach (MethodInfo m in t.GetMethods(All))
                    {
                        foreach (CommandMethodAttribute a in m.GetCustomAttributes(typeof(CommandMethodAttribute), false))
                        {
                            if (Commands.ContainsKey(a.GlobalName)) { Console.Error.WriteLine("acad: command " + a.GlobalName + " is already defined; " + t.FullName + "." + m.Name + " is not registered"); continue; }
                            Commands[a.GlobalName] = new Cmd { Name = a.GlobalName.ToUpperInvariant(), Flags = a.Flags, Method = m };
                        }
                        foreach (LispFunctionAttribute a in m.GetCustomAttributes(typeof(LispFunctionAttribute), false))
                        {
                            if (Functions.ContainsKey(a.GlobalName)) { Console.Error.WriteLine("acad: LISP function " + a.GlobalName + " is already defined; " + t.FullName + "." + m.Name + " is not registered"); continue; }
                            Functions[a.GlobalName] = m;
                        }
                    }
                }
                catch (System.Exception e) { Host.Report("reading commands of " + t.FullName, e); }
            }
            return true;
        }

        internal static object Target(MethodInfo m, Document doc)
        {
            if (m.IsStatic) return null;
            Dictionary<Type, object> map;
            if (!instances.TryGetValue(doc, out map)) instances[doc] = map = new Dictionary<Type, object>();
            object o;
            if (!map.TryGetValue(m.DeclaringType, out o)) map[m.DeclaringType] = o = Activator.CreateInstance(m.DeclaringType, true);
            return o;
        }

        // Calls a plug-in method, giving back the exception it threw itself.
        internal static object Call(MethodInfo m, Document doc, object[] args)
        {
            try { return m.Invoke(Target(m, doc), m.GetParameters().Length == 0 ? null : args); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
        }

        internal static void Terminate()
        {
            foreach (IExtensionApplication app in apps)
            {
                try { app.Terminate(); }
                catch (System.Exception e) { Host.Report(app.GetType().FullName + ".Terminate", e); }
            }
        }
    }
}
