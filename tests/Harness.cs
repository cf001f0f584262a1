using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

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
        /// <summary>How a program is started here: HOME (and so XDG_CONFIG_HOME and the AI folder) in home, output as UTF-8.</summary>
        public static ProcessStartInfo Psi(string file, string args, string home, IDictionary<string, string> env = null, string cwd = null)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, WorkingDirectory = cwd ?? Repo.Root };
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (!psi.EnvironmentVariables.ContainsKey("DALMERIX_AI_DIR")) psi.EnvironmentVariables["DALMERIX_AI_DIR"] = Path.Combine(home, "ai");
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            return psi;
        }

        public static Ran Mono(string exe, IEnumerable<string> args, string stdin = null, string home = null,
            IDictionary<string, string> env = null, int timeoutMs = 180000, string cwd = null)
        {
            var psi = Psi("mono", Args(new[] { exe }.Concat(args)), home ?? Repo.NewDir("home"), env, cwd);
            var r = new Ran();
            using (var p = Process.Start(psi))
            {
                var o = p.StandardOutput.ReadToEndAsync(); var e = p.StandardError.ReadToEndAsync();
                if (stdin != null) p.StandardInput.Write(stdin);
                p.StandardInput.Close();
                if (!p.WaitForExit(timeoutMs)) { End(p); throw new TimeoutException("timed out: " + exe + " " + psi.Arguments + "\n" + o.Result); }
                p.WaitForExit();
                r.Code = p.ExitCode; r.Out = o.Result; r.Err = e.Result;
            }
            return r;
        }

        /// <summary>Ends a process started here (if it still runs).</summary>
        public static void End(Process p) { try { if (!p.HasExited) { p.Kill(); p.WaitForExit(5000); } } catch { } }

        public static string Args(IEnumerable<string> args) { return string.Join(" ", args.Select(Quote)); }
        static string Quote(string a) { return a.Length > 0 && a.IndexOfAny(new[] { ' ', '"', '\'', '\\' }) < 0 ? a : "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
    }

    /// <summary>Runs the plug-in in acad.exe (the AutoCAD stand-in) on a script: command names, LISP calls
    /// and prompt answers, one a line, as the README describes; with dwg, acad.exe opens that drawing first.</summary>
    public static class Acad
    {
        public static Ran Run(string script, string home = null, IDictionary<string, string> env = null, int timeoutMs = 180000, string dwg = null)
        {
            home = home ?? Repo.NewDir("home");
            string file = Path.Combine(home, "script_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".scr");
            File.WriteAllText(file, script.Replace("\r\n", "\n"), new UTF8Encoding(false));
            return Proc.Mono(Repo.AcadExe, dwg == null ? new[] { Repo.PluginDll, file } : new[] { Repo.PluginDll, file, dwg }, null, home, env, timeoutMs);
        }

        /// <summary>Runs a script whose last command opens a modal dialog and waits in it, until the display shows windows
        /// whose names begin with each of names (`xwininfo -root -tree`: the dialog's title, its controls' texts).</summary>
        public static void DialogShows(string script, params string[] names)
        {
            var run = System.Threading.Tasks.Task.Run(() => Assert.Throws<TimeoutException>(() => Run(script, null, null, 12000)));
            string seen = "";
            while (!run.IsCompleted && !names.All(n => seen.Contains("\"" + n)))
            {
                Thread.Sleep(300);
                using (var x = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 }))
                { seen = x.StandardOutput.ReadToEnd(); x.WaitForExit(); }
            }
            Assert.DoesNotContain("Unhandled exception", run.Result.Message);
            Assert.True(names.All(n => seen.Contains("\"" + n)), "not shown: " + string.Join(", ", names) + "\n" + seen + run.Result.Message);
        }
    }

    /// <summary>acad.exe typed at through standard input (no script file), in the background, with HOME and the
    /// working folder in home: its output is collected as it comes (a prompt line is not ended while a dialog is
    /// up) and the input stays open until Dispose closes it (acad.exe then quits; it is ended after 30 s).</summary>
    public class AcadLive : IDisposable
    {
        public readonly string Home; public readonly IDictionary<string, string> Env; public readonly Process P;
        readonly StringBuilder o = new StringBuilder(), err = new StringBuilder();
        readonly Thread reader;

        public AcadLive(string home, IDictionary<string, string> env = null)
        {
            Home = home; Env = env ?? new Dictionary<string, string>();
            P = Process.Start(Proc.Psi("mono", Proc.Args(new[] { Repo.AcadExe, Repo.PluginDll }), home, Env, home));
            P.StandardInput.AutoFlush = true;
            reader = new Thread(() => { var b = new char[4096]; int n; while ((n = P.StandardOutput.Read(b, 0, b.Length)) > 0) lock (o) o.Append(b, 0, n); }) { IsBackground = true };
            reader.Start();
            P.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (err) err.Append(e.Data).Append('\n'); };
            P.BeginErrorReadLine();
        }

        public string Out { get { lock (o) return o.ToString(); } }
        public string Err { get { lock (err) return err.ToString(); } }
        public void Send(string text) { P.StandardInput.Write(text.EndsWith("\n") ? text : text + "\n"); }

        /// <summary>Waits until ok; fails when acad.exe ends or ms pass first.</summary>
        public void Wait(Func<bool> ok, string what, int ms = 90000)
        {
            for (var t0 = DateTime.Now; !ok(); Thread.Sleep(100))
                if ((DateTime.Now - t0).TotalMilliseconds > ms || P.HasExited) throw new TimeoutException("waited for " + what + "\n" + Out + Err);
        }

        /// <summary>Whether acad.exe ended by itself within ms (then all it printed is in Out).</summary>
        public bool Exited(int ms) { if (!P.WaitForExit(ms)) return false; reader.Join(10000); return true; }

        public virtual void Dispose()
        {
            try { P.StandardInput.Close(); } catch (Exception) { }
            if (!P.WaitForExit(30000)) Proc.End(P);
        }
    }
}
