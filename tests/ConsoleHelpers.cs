using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TorvoLia.Tests
{
    /// <summary>A fresh user for the console tool: HOME and DALMERIX_AI_DIR in a new folder, and
    /// dalmerix-ai.exe run the way a user starts it.</summary>
    public sealed class AiUser
    {
        public readonly string Home, Dir;
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();

        public AiUser()
        {
            Home = Repo.NewDir("ai");
            Dir = Path.Combine(Home, "ai");
            Env["DALMERIX_AI_DIR"] = Dir;
            Env["DALMERIX_AI_DEMO"] = "";
            // A claude installed on this machine must not decide the back-end: PATH without it.
            Env["PATH"] = string.Join(Path.PathSeparator.ToString(), (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
                .Where(d => d != "" && !File.Exists(Path.Combine(d, "claude"))).ToArray());
        }

        public Ran Run(params string[] args) { return Proc.Mono(Repo.AiExe, args, null, Home, Env, 120000); }
        public Ran RunIn(string stdin, params string[] args) { return Proc.Mono(Repo.AiExe, args, stdin, Home, Env, 120000); }

        /// <summary>PATH with the claude stand-in first, as a run that uses the cli back-end sets it.</summary>
        public void ClaudeStandIn() { Env["PATH"] = Path.Combine(Repo.Root, "stubs", "claude") + Path.PathSeparator + Env["PATH"]; }
    }

    /// <summary>A stand-in under stubs/ run with python3; its first output line is "port N …".</summary>
    public sealed class StandIn : IDisposable
    {
        public readonly Process P; public readonly int Port; public readonly string Line;

        public StandIn(AiUser u, string script, params string[] args)
        {
            P = Process.Start(Proc.Psi("python3", "\"" + Path.Combine(Repo.Root, "stubs", script) + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")), u.Home, u.Env));
            P.StandardInput.Close();
            var t = P.StandardOutput.ReadLineAsync();
            if (!t.Wait(20000) || t.Result == null) { Dispose(); throw new InvalidOperationException(script + " did not start: " + P.StandardError.ReadToEnd()); }
            Line = t.Result;
            Port = int.Parse(Line.Split(' ')[1]);
        }

        public void Dispose() { Proc.End(P); }
    }

    /// <summary>dalmerix-ai serve started in the background; requests go to the port and token of agent.json.</summary>
    public sealed class Serve : IDisposable
    {
        public readonly Process P; public readonly Dictionary<string, object> Info;
        public int Port { get { return Convert.ToInt32(Info["port"]); } }
        public string Token { get { return (string)Info["token"]; } }

        public Serve(AiUser u)
        {
            P = Process.Start(Proc.Psi("mono", "\"" + Repo.AiExe + "\" serve", u.Home, u.Env));
            P.StandardInput.Close();
            var err = new StringBuilder();
            P.OutputDataReceived += (s, e) => { }; P.BeginOutputReadLine();
            P.ErrorDataReceived += (s, e) => { lock (err) err.AppendLine(e.Data); }; P.BeginErrorReadLine();
            string info = Path.Combine(u.Dir, "agent.json");
            for (int i = 0; i < 300; i++)
            {
                // The file may be missing, old, or half written at this moment: read it again later.
                try
                {
                    var o = J.Obj(J.Parse(File.ReadAllText(info)));
                    if (o != null && Convert.ToInt32(o["pid"]) == P.Id) { Info = o; return; }
                }
                catch (Exception) { }
                if (P.HasExited) break;
                Thread.Sleep(100);
            }
            Dispose();
            string log = Path.Combine(u.Dir, "dalmerix-ai.log");
            throw new InvalidOperationException("serve did not write agent.json (exited: " + P.HasExited + ")\n" + err + (File.Exists(log) ? File.ReadAllText(log) : ""));
        }

        /// <summary>POST with the token in the body, as the panel sends it.</summary>
        public KeyValuePair<int, string> Post(string path, Dictionary<string, object> body, string token = null)
        {
            var b = new Dictionary<string, object>(body ?? new Dictionary<string, object>());
            b["token"] = token ?? Token;
            var req = Req(path, J.Write(b));
            try { using (var r = (HttpWebResponse)req.GetResponse()) return new KeyValuePair<int, string>((int)r.StatusCode, Read(r)); }
            catch (WebException e) when (e.Response != null) { using (var r = (HttpWebResponse)e.Response) return new KeyValuePair<int, string>((int)r.StatusCode, Read(r)); }
        }

        /// <summary>A browser's CORS preflight: no body, no token.</summary>
        public int Options()
        {
            var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + "/chat");
            req.Method = "OPTIONS"; req.Proxy = null; req.KeepAlive = false;
            using (var r = (HttpWebResponse)req.GetResponse()) return (int)r.StatusCode;
        }

        public Dictionary<string, object> Json(string path, Dictionary<string, object> body) { return J.Obj(J.Parse(Post(path, body).Value)); }

        /// <summary>/chat: every "data:" event until the stream closes; onEvent may act on each one as it comes.</summary>
        public List<Dictionary<string, object>> Chat(Dictionary<string, object> body, Action<Dictionary<string, object>> onEvent = null)
        {
            var b = new Dictionary<string, object>(body); b["token"] = Token;
            var req = Req("/chat", J.Write(b));
            var evs = new List<Dictionary<string, object>>();
            using (var r = req.GetResponse())
            using (var sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (!line.StartsWith("data: ")) continue;
                    var e = J.Obj(J.Parse(line.Substring(6)));
                    evs.Add(e);
                    if (onEvent != null) onEvent(e);
                }
            }
            return evs;
        }

        HttpWebRequest Req(string path, string body)
        {
            var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
            req.Method = "POST"; req.ContentType = "text/plain; charset=utf-8"; req.Proxy = null; req.Timeout = 120000; req.ReadWriteTimeout = 120000;
            // serve answers one request per connection (Connection: close): never reuse one.
            req.KeepAlive = false; req.ServicePoint.Expect100Continue = false;
            var bytes = Encoding.UTF8.GetBytes(body);
            using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            return req;
        }

        static string Read(WebResponse r) { using (var sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd(); }

        public void Dispose() { Proc.End(P); }
    }

    /// <summary>JSON for the tests, independent of the product's AiJson.</summary>
    public static class J
    {
        static readonly JavaScriptSerializer S = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        public static object Parse(string s) { return S.DeserializeObject(s); }
        public static string Write(object o) { return S.Serialize(o); }
        public static Dictionary<string, object> Obj(object o) { return o as Dictionary<string, object>; }
        public static object[] Arr(object o) { return o as object[]; }
        public static string Str(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) ? v as string : null; }
        public static Dictionary<string, object> D(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }
    }

    /// <summary>Calls an internal static member of dalmerix-ai.exe (its rules, tested directly).</summary>
    public static class Internal
    {
        static readonly Assembly Exe = Assembly.LoadFrom(Repo.AiExe);
        public static object Call(string type, string method, params object[] args)
        {
            var t = Exe.GetType("TorvoLia." + type, true);
            var m = t.GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .First(x => x.Name == method && x.GetParameters().Length == args.Length);
            try { return m.Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }
    }
}
