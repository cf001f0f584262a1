using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace TorvoLia.Tests
{
    /// <summary>Paths of the built programs, found from the test assembly's folder.</summary>
    public static class Repo
    {
        public static readonly string Root = FindRoot();
        /// <summary>The build output root: TORVOLIA_ARTIFACTS when set (a build with -p:ArtifactsPath), else artifacts/.</summary>
        public static readonly string Artifacts = Environment.GetEnvironmentVariable("TORVOLIA_ARTIFACTS") ?? Path.Combine(Root, "artifacts");
        public static string Bin(string project, string file) { return Path.Combine(Artifacts, "bin", project, "debug", file); }
        public static string AcadExe { get { return Bin("acad", "acad.exe"); } }
        public static string PluginDll { get { return Bin("Dalmerix", "Dalmerix.dll"); } }
        public static string AiExe { get { return Bin("dalmerix-ai", "dalmerix-ai.exe"); } }

        static string SourceFile([System.Runtime.CompilerServices.CallerFilePath] string path = "") { return path; }

        static string FindRoot()
        {
            DirectoryInfo d = null;
            foreach (var start in new[] { AppDomain.CurrentDomain.BaseDirectory, Environment.CurrentDirectory, Path.GetDirectoryName(SourceFile()) })
            {
                d = new DirectoryInfo(start);
                while (d != null && !File.Exists(Path.Combine(d.FullName, "TorvoLia.slnx"))) d = d.Parent;
                if (d != null) break;
            }
            if (d == null) throw new InvalidOperationException("TorvoLia.slnx not found above the test assembly");
            return d.FullName;
        }

        /// <summary>A new empty folder under the temp folder.</summary>
        public static string NewDir(string tag)
        {
            string p = Path.Combine(Path.GetTempPath(), "torvolia_" + tag + "_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(p);
            return p;
        }
    }

    /// <summary>What a program printed and how it ended.</summary>
    public sealed class Ran
    {
        public int Code; public string Out = ""; public string Err = "";
        public override string ToString() { return "exit " + Code + "\n--- stdout\n" + Out + "\n--- stderr\n" + Err; }
    }

    /// <summary>Runs a program under Mono the way a user starts it, with HOME (and so the licence trial,
    /// APPDATA and the registry) in a fresh folder unless one is given.</summary>
    public static class Proc
    {
        public static Ran Mono(string exe, IEnumerable<string> args, string stdin = null, string home = null,
            IDictionary<string, string> env = null, int timeoutMs = 180000, string cwd = null)
        {
            var psi = new ProcessStartInfo("mono") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, WorkingDirectory = cwd ?? Repo.Root };
            var sb = new StringBuilder(Quote(exe));
            foreach (var a in args) sb.Append(' ').Append(Quote(a));
            psi.Arguments = sb.ToString();
            home = home ?? Repo.NewDir("home");
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (!psi.EnvironmentVariables.ContainsKey("DALMERIX_AI_DIR")) psi.EnvironmentVariables["DALMERIX_AI_DIR"] = Path.Combine(home, "ai");
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            var r = new Ran();
            using (var p = Process.Start(psi))
            {
                var o = p.StandardOutput.ReadToEndAsync(); var e = p.StandardError.ReadToEndAsync();
                if (stdin != null) p.StandardInput.Write(stdin);
                p.StandardInput.Close();
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } throw new TimeoutException("timed out: " + exe + " " + psi.Arguments + "\n" + o.Result); }
                p.WaitForExit();
                r.Code = p.ExitCode; r.Out = o.Result; r.Err = e.Result;
            }
            return r;
        }

        static string Quote(string a) { return a.Length > 0 && a.IndexOfAny(new[] { ' ', '"', '\'', '\\' }) < 0 ? a : "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
    }

    /// <summary>Runs the plug-in in acad.exe (the AutoCAD stand-in) on a script: command names, LISP calls
    /// and prompt answers, one a line, as DESIGN.md describes.</summary>
    public static class Acad
    {
        public static Ran Run(string script, string home = null, IDictionary<string, string> env = null, int timeoutMs = 180000)
        {
            home = home ?? Repo.NewDir("home");
            string file = Path.Combine(home, "script_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".scr");
            File.WriteAllText(file, script.Replace("\r\n", "\n"), new UTF8Encoding(false));
            return Proc.Mono(Repo.AcadExe, new[] { Repo.PluginDll, file }, null, home, env, timeoutMs);
        }

        /// <summary>Runs a script given as lines.</summary>
        public static Ran Lines(params string[] lines) { return Run(string.Join("\n", lines) + "\n"); }
    }
}
