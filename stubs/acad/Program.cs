// Part of the plain stand-in for AutoCAD: acad.exe, which loads a plug-in and runs its commands (README.md, "Stand-ins").
using System;
using System.IO;

namespace Autodesk.AutoCAD
{
    internal static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 3)
            {
                Console.Error.WriteLine("usage: acad.exe <plug-in.dll> [script [drawing]]\n" +
                    "  Loads the plug-in as AutoCAD's NETLOAD does, then runs the script's lines (or standard input):\n" +
                    "  a command name, a LISP call (name arg ...), or the answer to the current prompt\n" +
                    "  (x,y[,z], a number, text, a keyword; an empty line is Enter; *Cancel* cancels).\n" +
                    "  A drawing saved by the stand-in (SaveAs) is opened instead of a new one.");
                return 2;
            }
            if (!File.Exists(args[0])) { Console.Error.WriteLine("acad: plug-in not found: " + args[0]); return 2; }
            if (args.Length > 1 && !File.Exists(args[1])) { Console.Error.WriteLine("acad: script not found: " + args[1]); return 2; }
            if (args.Length > 2 && !File.Exists(args[2])) { Console.Error.WriteLine("acad: drawing not found: " + args[2]); return 2; }
            int code = CommandLine.Host.Run(args[0], args.Length > 1 ? args[1] : null, args.Length > 2 ? args[2] : null);
            Console.Out.Flush();
            Environment.Exit(code);
            return code;
        }
    }
}
