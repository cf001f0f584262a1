/*
 * Finds or starts the local dalmerix-ai.exe helper and sends it JSON requests over loopback HTTP.
 * ReadInfo loads pid, port and token from agent.json in AiBridge.Dir and accepts them only while
 * that process is still running. Ensure pings the recorded agent and, if that fails, launches the
 * exe with "serve" and polls for it to come up. Port and Token are shared static state set by
 * ReadInfo and read by Request, so Ensure must succeed before Request or Post is useful.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace TorvoLia
{
    /// <summary>agent.json + đường dẫn dalmerix-ai.exe; Ensure kiểm tra agent sống, ngủ thì đánh thức.</summary>
    static class AiAgent
    {
        /// <summary>
        /// Filled only by a successful ReadInfo. If a later read fails, the earlier values stay in
        /// place.
        /// </summary>
        internal static int Port;
        internal static string Token;

        /// <summary>
        /// Returns the first candidate that exists, checked in the listed order, or null if none
        /// exists.
        /// </summary>
        internal static string ExePath()
        {
            string dir = Path.GetDirectoryName(typeof(AiAgent).Assembly.Location);
            string[] cands = { Path.Combine(dir, "dalmerix-ai.exe"), Path.Combine(dir, "Ai", "dalmerix-ai.exe"),
                Path.GetFullPath(Path.Combine(dir, @"..\..\Ai\out\dalmerix-ai.exe")),
                Path.GetFullPath(Path.Combine(dir, @"..\Ai\dalmerix-ai.exe")) };
            return cands.FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Returns true only when agent.json exists and parses, its pid is a live process, and its
        /// port is above 0. Any exception gives false.
        /// </summary>
        static bool ReadInfo()
        {
            try
            {
                string fp = Path.Combine(AiBridge.Dir, "agent.json");
                if (!File.Exists(fp)) return false;
                var o = AiJson.Obj(AiJson.Parse(File.ReadAllText(fp, Encoding.UTF8)));
                int pid = (int)AiJson.Num(o, "pid", 0);
                // GetProcessById throws when no process has that id. That case, like an exited
                // process, counts as no agent.
                try { if (Process.GetProcessById(pid).HasExited) return false; }
                catch { return false; }
                Port = (int)AiJson.Num(o, "port", 0);
                Token = AiJson.Str(o, "token", "");
                return Port > 0;
            }
            catch { return false; }
        }

        // The panel calls Ensure from several threads at once: one at a time, so only one agent is started.
        static readonly object ensureGate = new object();
        internal static void Ensure() { lock (ensureGate) Ensure0(); }

        static void Ensure0()
        {
            if (ReadInfo())
            {
                // A live pid with a failed ping falls through and starts a new agent process.
                try { Post("/ping", null, 3000); return; } catch { }
            }
            string exe = ExePath();
            if (exe == null) throw new InvalidOperationException("Không thấy dalmerix-ai.exe cạnh Dalmerix.dll — cài lại Dalmerix.");
            ProcessStartInfo si = new ProcessStartInfo(exe, "serve") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
            Process.Start(si);
            // Polls 50 times at 200 ms apart, about 10 s in total, before giving up.
            for (int i = 0; i < 50; i++)
            {
                System.Threading.Thread.Sleep(200);
                if (ReadInfo())
                {
                    // A ping failure here keeps polling, because the agent may have written
                    // agent.json before it is ready to answer.
                    try { Post("/ping", null, 2000); return; } catch { continue; }
                }
            }
            throw new InvalidOperationException("Không khởi động được bộ chat dalmerix-ai.exe (xem %APPDATA%\\TorvoLia\\ai\\dalmerix-ai.log).");
        }

        internal static System.Net.HttpWebRequest Request(string path, Dictionary<string, object> body, int timeoutMs)
        {
            // A body passed by the caller gets "token" added to that same dictionary.
            Dictionary<string, object> o = body ?? new Dictionary<string, object>();
            o["token"] = Token;
            var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://127.0.0.1:" + Port + path);
            req.Method = "POST";
            req.ContentType = "text/plain; charset=utf-8";
            // Sets no proxy so that loopback requests never go through a system proxy.
            req.Proxy = null;
            // Timeout covers connecting and getting the response. ReadWriteTimeout allows stream
            // reads of up to one hour for long replies.
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = 3600000;
            byte[] data = Encoding.UTF8.GetBytes(AiJson.Write(o));
            req.ContentLength = data.Length;
            using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            return req;
        }

        /// <summary>
        /// Synchronous call that returns the parsed response object. Errors from GetResponse or
        /// parsing reach the caller.
        /// </summary>
        internal static Dictionary<string, object> Post(string path, Dictionary<string, object> body, int timeoutMs)
        {
            var req = Request(path, body, timeoutMs);
            using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return AiJson.Obj(AiJson.Parse(sr.ReadToEnd()));
        }
    }
}
