// Part of the plain stand-in for AutoCAD: the command-line window, written to standard output and kept as history.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Autodesk.AutoCAD.CommandLine
{
    internal static class Output
    {
        static readonly object gate = new object();
        static readonly List<string> lines = new List<string>();
        static readonly StringBuilder cur = new StringBuilder();
        static TextWriter w;
        static bool atStart = true;

        internal static void Init()
        {
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });
            w = Console.Out;
        }

        internal static void Write(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            lock (gate)
            {
                (w ?? Console.Out).Write(s);
                foreach (char c in s)
                {
                    if (c == '\n') { lines.Add(cur.ToString()); cur.Clear(); if (lines.Count > 4000) lines.RemoveRange(0, 1000); }
                    else if (c != '\r') cur.Append(c);
                }
                atStart = s[s.Length - 1] == '\n';
            }
        }

        // Starts a new line unless the output already stands at the start of one.
        internal static void NewLine() { lock (gate) if (!atStart) Write("\n"); }

        internal static List<string> LastLines(int n, bool ignoreNull)
        {
            lock (gate)
            {
                var all = new List<string>(lines);
                if (cur.Length > 0) all.Add(cur.ToString());
                if (ignoreNull) all.RemoveAll(x => x.Length == 0);
                return all.GetRange(Math.Max(0, all.Count - n), Math.Min(n, all.Count));
            }
        }
    }
}
